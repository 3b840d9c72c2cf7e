-- Stand-in for the cloud course list database (NatureBanks): the schema of its COURSE_LIST table.
if not exists (select * from sysobjects where name='COURSE_LIST')
create table COURSE_LIST (
    ID int identity(1,1) primary key,
    NAME nvarchar(200),
    COURSECODE nvarchar(100),
    DESCRIPTION nvarchar(max),
    LASTUPDATED datetime,
    SN nvarchar(50),
    REVISION int,
    PROBLEMCOUNT int,
    AUTHOR nvarchar(100),
    MAXUPDATED datetime,
    MINUPDATED datetime,
    DELETEFLAG int
)
GO
