-- SQL Server table of the Profiles extension (ProfilesController.cs): the web client settings each user saved under a name.
CREATE SCHEMA selviza;
GO
CREATE TABLE selviza.[CLIENT_USER_PROFILES] (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    USERNAME nvarchar(256) NOT NULL,
    NAME nvarchar(256) NULL,
    WEBCLIENTSETTING text NULL
);
GO
