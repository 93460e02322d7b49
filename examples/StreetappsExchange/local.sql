-- Local database of the example
create table if not exists reports (id INTEGER PRIMARY KEY, street TEXT, note TEXT);
create table if not exists orders (id INTEGER PRIMARY KEY, street TEXT, status TEXT);
insert or replace into reports values (1, 'Hauptstrasse 1', 'pothole'), (2, 'Bahnhofweg 7', 'broken lamp'), (3, 'Am Markt 2', 'sign missing');
