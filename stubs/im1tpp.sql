-- Stand-in for the clinical system's table in the local database im1tpp: the nine columns that
-- SqlRunner widens, narrower than 40 and NOT NULL as before the update. Loading it again resets it.
DROP TABLE IF EXISTS ASP_DeployLabSoftware;
CREATE TABLE ASP_DeployLabSoftware (
    Code varchar(20) NOT NULL,
    VersionNo varchar(20) NOT NULL,
    TargetOperatingSystem varchar(20) NOT NULL,
    AssemblyName varchar(20) NOT NULL,
    AssemblyMajorVersion varchar(20) NOT NULL,
    AssemblyMinorVersion varchar(20) NOT NULL,
    AssemblyRevisionNo varchar(20) NOT NULL,
    SourceServer varchar(20) NOT NULL,
    SourceDatabase varchar(20) NOT NULL
);
