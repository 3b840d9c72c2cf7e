-- Stand-in data for the exam server's own user pages: an administrator (USERROLE 0) named admin, with no password, for
-- stubs/web/signin.aspx?name=admin. scripts/start.sh loads it into the stand-in's NatureDB after src/App_Data/NatureDB.sql.
-- Both inserts are guarded on the USERINFO row, so the role goes in first.
if not exists (select * from USERINFO where USERID=1)
insert into USERROLE (USERID, ROLEID) values (1, 0)
GO
if not exists (select * from USERINFO where USERID=1)
insert into USERINFO (USERID, NAME) values (1, 'admin')
GO
