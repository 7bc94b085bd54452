// Connects to /attendanceHub and fills whichever of these parts the page has: #arrivals, #latest,
// #notify, #absent with #absentDate; the #mark form posts a name to /Home/Mark.
const part = id => document.getElementById(id);
const connection = new signalR.HubConnectionBuilder().withUrl('/attendanceHub').withAutomaticReconnect().build();

function item(text, photo) {
    const li = document.createElement('li');
    if (photo) {
        const img = document.createElement('img');
        img.src = photo;
        img.width = 40;
        li.append(img, ' ');
    }
    li.append(text);
    return li;
}

connection.on('ReceiveAttendanceUpdate', (name, photo, time) => {
    part('arrivals')?.prepend(item(`${name} ${time}`, photo));
    if (part('latest')) {
        part('latestPhoto').src = photo;
        part('latestName').textContent = name;
        part('latestTime').textContent = time;
    }
});
connection.on('SendNotify', text => {
    if (part('notify')) part('notify').textContent = text;
});
connection.on('ReceiveAbsentList', (names, date) => {
    if (!part('absent')) return;
    part('absentDate').textContent = date;
    part('absent').replaceChildren(...names.map(name => item(name)));
});
part('mark')?.addEventListener('submit', event => {
    event.preventDefault();
    fetch('/Home/Mark', { method: 'POST', body: new FormData(event.target) });
    event.target.reset();
});
connection.start();
