-- Stand-in for the licensee's database: the options table that start() reads, and the label
-- lookup that MercatorSocket.readDb reaches as "exec mercator.dbo.getlabel @searchkey".
create table options (type varchar(20), valeur varchar(100));
insert into options values ('NOM_UTIL', 'Stand-in licensee');

create schema dbo;
create table dbo.labels (barcode varchar(50) primary key, label text);
insert into dbo.labels values
  ('12345', '<ESC>$<ESC>B1<ESC>.4Coffee 2,50 €' || chr(3)),
  ('67890', '<ESC>$<ESC>B1<ESC>.4Tea 1,80 €' || chr(3));

create function dbo.getlabel(searchkey text) returns table (label text)
  as $$ select label from dbo.labels where barcode = searchkey $$ language sql;
