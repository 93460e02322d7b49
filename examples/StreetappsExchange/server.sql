-- Database of the API stand-in for the example
create table if not exists reports (id INTEGER PRIMARY KEY, street TEXT, note TEXT);
create table if not exists orders (id INTEGER PRIMARY KEY, street TEXT, status TEXT);
create table if not exists erfasser (value TEXT, label TEXT);
