if not exists (select * from sysobjects where name='PAPER')
create table PAPER (PAPERID int not null primary key, SN nvarchar(50), PAPERSN nvarchar(50), NAME nvarchar(200), PWD nvarchar(50), DESCRIPTION nvarchar(max), DATEUSED datetime, LASTUPDATED datetime, CREATED datetime, CREATEID int default 0, PROBLEMS nvarchar(max), HIDEFLAG int default 0, TOTALSCORE decimal(18,2), PASSINGSCORE decimal(18,2))
GO
if not exists (select * from sysobjects where name='PAPER_DELETE')
create table PAPER_DELETE (PAPERID int not null primary key, SN nvarchar(50), PAPERSN nvarchar(50), NAME nvarchar(200), PWD nvarchar(50), DESCRIPTION nvarchar(max), DATEUSED datetime, LASTUPDATED datetime, CREATED datetime, CREATEID int default 0, PROBLEMS nvarchar(max), HIDEFLAG int default 0, TOTALSCORE decimal(18,2), PASSINGSCORE decimal(18,2), SCORE decimal(18,2))
GO
if not exists (select * from sysobjects where name='ANSWERSHEET')
create table ANSWERSHEET (PAPERID int not null, STUDENTID nvarchar(50) not null, RESULTS nvarchar(max), SCORE float default 0, DATESUBMITTED datetime, PRIVATEPAPER varbinary(max), TIMESPELL int default 0, FINISHEDPROBLEMS int default 0, TOTALPROBLEMS int default 0)
GO
if not exists (select * from sysobjects where name='ANSWERSHEET_HISTORY')
create table ANSWERSHEET_HISTORY (PAPERID int not null, STUDENTID nvarchar(50) not null, RESULTS nvarchar(max), SCORE float default 0, DATESUBMITTED datetime, PRIVATEPAPER varbinary(max), TIMESPELL int default 0, FINISHEDPROBLEMS int default 0, TOTALPROBLEMS int default 0)
GO
if not exists (select * from sysobjects where name='ANSWERSHEET_DELETE')
create table ANSWERSHEET_DELETE (PAPERID int not null, STUDENTID nvarchar(50) not null, RESULTS nvarchar(max), SCORE float default 0, DATESUBMITTED datetime, PRIVATEPAPER varbinary(max), TIMESPELL int default 0, FINISHEDPROBLEMS int default 0, TOTALPROBLEMS int default 0)
GO
if not exists (select * from sysobjects where name='USERINFO')
create table USERINFO (USERID int not null primary key, NAME nvarchar(50) not null, PWD nvarchar(50))
GO
if not exists (select * from sysobjects where name='USERROLE')
create table USERROLE (USERID int not null, ROLEID int not null)
GO
if not exists (select * from sysobjects where name='TESTSETTING')
create table TESTSETTING (PAPERID int not null primary key, TESTMODE int default 0)
GO
if not exists (select * from sysobjects where name='TESTARRANGE')
create table TESTARRANGE (PAPERID int not null, TESTBEGINTIME datetime, TESTENDTIME datetime)
GO
if not exists (select * from sysobjects where name='TESTRESULTS')
create table TESTRESULTS (PAPERID int not null, STUDENTUSERID int not null, PROBLEMID int not null, SCORE float, SCORED int)
GO
if not exists (select * from sysobjects where name='PAPERANALYSEUPLOADRECORD')
create table PAPERANALYSEUPLOADRECORD (PAPERID int not null, PAPERSN nvarchar(50), STUDENTCOUNT int, STUDENTPROBLEMCOUNT int, LASTUPLOADTIME datetime)
GO
if not exists (select * from sysobjects where name='COURSE')
create table COURSE (COURSEID int not null primary key, NAME nvarchar(200), COURSECODE nvarchar(100), SN nvarchar(50), REVISION int default 0, LOCKED int default 0, CREATEID int default 0)
GO
if not exists (select * from sysobjects where name='PROBLEM')
create table PROBLEM (PROBLEMID int not null primary key, COURSEID int, PARENTID int default 0, SN nvarchar(50), HASH varbinary(16), PROBLEMHASH nvarchar(32), DETAILS nvarchar(max), LASTUPDATED datetime)
GO
if not exists (select * from sysobjects where name='CONTENT')
create table CONTENT (CONTENTID int not null primary key, COURSEID int, LEVEL int default 0)
GO
if not exists (select * from sysobjects where name='PROBLEMSCONTENTS')
create table PROBLEMSCONTENTS (PROBLEMID int not null, CONTENTID int not null)
GO
if not exists (select * from sysobjects where name='PROBLEMSFEATURES')
create table PROBLEMSFEATURES (PROBLEMID int not null, FEATUREID int not null, VALUE float)
GO
if not exists (select * from sysobjects where name='CLOUD_PROBLEMFEATURES')
create table CLOUD_PROBLEMFEATURES (coursecode nvarchar(100), problemhash nvarchar(50), problemid int, TotalUserCount int, feature3 float, feature4 float)
GO
if not exists (select * from sysobjects where name='COURSESUSERS')
create table COURSESUSERS (COURSEID int not null, USERID int not null)
GO
if not exists (select * from sysobjects where name='COURSESGROUPS')
create table COURSESGROUPS (COURSEID int not null, GROUPID int not null)
GO
if not exists (select * from sysobjects where name='PAPERCOURSE')
create table PAPERCOURSE (PAPERID int not null, COURSEID int not null)
GO
if not exists (select * from sysobjects where name='COURSE_MAP')
create table COURSE_MAP (OLDCOURSEID int not null, NEWCOURSEID int not null)
GO
if not exists (select * from sysobjects where name='LICENSESTORE')
create table LICENSESTORE (LICENSEID nvarchar(50) not null primary key, LICENSE nvarchar(max))
GO
if not exists (select * from sysobjects where name='CONFIG')
create table CONFIG (NAME nvarchar(50) not null primary key, VALUE nvarchar(max))
GO
if not exists (select * from CONFIG where NAME='SyncDataServerUrl')
insert into CONFIG (NAME, VALUE) values ('SyncDataServerUrl', 'http://127.0.0.1:8090')
GO
