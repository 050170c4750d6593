-- Tables and stored procedures that the repositories call; run once on the database named in
-- appsettings.json. The procedure and parameter names are spelt as the code sends them.
CREATE TABLE Works (
    Id int IDENTITY(1,1) PRIMARY KEY,
    OrcidId nvarchar(50),
    Title nvarchar(max),
    Contributors nvarchar(max),
    AddedDatge nvarchar(20),
    Source nvarchar(255),
    LastModified nvarchar(20),
    DOI nvarchar(255),
    Type nvarchar(100),
    Year nvarchar(10)
);
GO

CREATE TABLE PeerReviews (
    Id int IDENTITY(1,1) PRIMARY KEY,
    OrcidId nvarchar(50),
    ReviewType nvarchar(100),
    Source nvarchar(255),
    Org nvarchar(255),
    ReviewId nvarchar(255),
    CompletionDate nvarchar(10)
);
GO

CREATE PROCEDURE spInserWorks
    @OrcidId nvarchar(50),
    @Title nvarchar(max),
    @Contributors nvarchar(max),
    @AddedDatge nvarchar(20),
    @Source nvarchar(255),
    @LastModified nvarchar(20),
    @DOI nvarchar(255),
    @Type nvarchar(100),
    @Year nvarchar(10)
AS
    INSERT INTO Works (OrcidId, Title, Contributors, AddedDatge, Source, LastModified, DOI, Type, Year)
    VALUES (@OrcidId, @Title, @Contributors, @AddedDatge, @Source, @LastModified, @DOI, @Type, @Year);
GO

CREATE PROCEDURE spInsertPeerReview
    @OrcidId nvarchar(50),
    @ReviewType nvarchar(100),
    @Source nvarchar(255),
    @Org nvarchar(255),
    @ReviewId nvarchar(255),
    @CompletionDate nvarchar(10)
AS
    INSERT INTO PeerReviews (OrcidId, ReviewType, Source, Org, ReviewId, CompletionDate)
    VALUES (@OrcidId, @ReviewType, @Source, @Org, @ReviewId, @CompletionDate);
GO
