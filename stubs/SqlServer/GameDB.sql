-- Stands in for the game's own databases (character, game-log and account databases): the tables and
-- columns the suite reads and writes, plainest types. Database names as in Conf/Config.txt
-- (CharacterDB, GameLogDB, AccountDB with AccountTable).
CREATE DATABASE Character
GO
CREATE DATABASE GameLog
GO
CREATE DATABASE Account
GO

CREATE TABLE Character..tCharacter (
    nCharNo INT IDENTITY(1,1) PRIMARY KEY,
    nUserNo INT NOT NULL DEFAULT 0,
    sID NVARCHAR(20) NOT NULL,
    nSlotNo TINYINT NOT NULL DEFAULT 0,
    nLevel TINYINT NOT NULL DEFAULT 1,
    nExp BIGINT NOT NULL DEFAULT 0,
    nMoney BIGINT NOT NULL DEFAULT 0,
    nStorageMoney BIGINT NOT NULL DEFAULT 0,
    nFame INT NOT NULL DEFAULT 0,
    nClass TINYINT NOT NULL DEFAULT 1,
    nAdminLevel TINYINT NOT NULL DEFAULT 0,
    sMap NVARCHAR(32) NOT NULL DEFAULT 'Rou',
    bDeleted BIT NOT NULL DEFAULT 0,
    dCreateDate DATETIME NOT NULL DEFAULT (GETDATE()),
    -- Equal to dCreateDate while the character is not deleted.
    dDeletedDate DATETIME NOT NULL DEFAULT (GETDATE())
)
CREATE TABLE Character..tItem (
    nItemKey BIGINT NOT NULL,
    nOwner INT NOT NULL,
    nStorageType TINYINT NOT NULL DEFAULT 0,
    nStorage TINYINT NOT NULL DEFAULT 0,
    nItemID INT NOT NULL,
    dDate DATETIME NOT NULL DEFAULT (GETDATE())
)
CREATE TABLE Character..tItemOptions (nItemKey BIGINT NOT NULL, nOptionType INT NOT NULL, nOptionData BIGINT NOT NULL)
CREATE TABLE Character..tItemMobList (nItemKey BIGINT NOT NULL)
CREATE TABLE Character..tGuild (nNo INT IDENTITY(1,1) PRIMARY KEY, sName NVARCHAR(20) NOT NULL)
CREATE TABLE Character..tGuildMember (nNo INT NOT NULL, nCharNo INT NOT NULL)
CREATE TABLE Character..tGuildAcademy (nNo INT NOT NULL)
CREATE TABLE Character..tGuildAcademyMember (nNo INT NOT NULL, nCharNo INT NOT NULL)
CREATE TABLE Character..tGuildAcademyRanking (nGuildNo INT NOT NULL)
CREATE TABLE Character..tSkill (nCharNo INT NOT NULL, nSkillID INT NOT NULL)
CREATE TABLE Character..tPassive (nCharNo INT NOT NULL, nPassiveID INT NOT NULL)
CREATE TABLE Character..tFriend (nCharNo INT NOT NULL, nFriendCharNo INT NOT NULL)
CREATE TABLE Character..tMarriage (nCharNo INT NOT NULL, nPartnerCharNo INT NOT NULL)
CREATE TABLE Character..tHolyPromise (nCharNo INT NOT NULL, nMasterCharNo INT NOT NULL)
CREATE TABLE Character..tHolyPromiseReward (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterChargedBuffer (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterOptions (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterShape (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterSingleOption (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterState (nCharNo INT NOT NULL)
CREATE TABLE Character..tCharacterTitle (nCharNo INT NOT NULL)
CREATE TABLE Character..tChatBlock (nCharNo INT NOT NULL)
CREATE TABLE Character..tQuest (nCharNo INT NOT NULL)
GO

CREATE TABLE GameLog..tGameLog (
    nLogNo INT IDENTITY(1,1) PRIMARY KEY,
    nType INT NOT NULL,
    nCharNo INT NOT NULL DEFAULT 0,
    nTargetCharNo INT NOT NULL DEFAULT 0,
    nTargetID INT NOT NULL DEFAULT 0,
    nItemKey BIGINT NOT NULL DEFAULT 0,
    nInt1 INT NOT NULL DEFAULT 0,
    nInt2 INT NOT NULL DEFAULT 0,
    nInt3 INT NOT NULL DEFAULT 0,
    nBigint1 BIGINT NOT NULL DEFAULT 0,
    sMap NVARCHAR(32) NOT NULL DEFAULT '',
    nMapX INT NOT NULL DEFAULT 0,
    nMapY INT NOT NULL DEFAULT 0,
    dDate DATETIME NOT NULL DEFAULT (GETDATE())
)
GO

CREATE TABLE Account..tUser (nEMID INT IDENTITY(1,1) PRIMARY KEY, sUsername NVARCHAR(20) NOT NULL)
GO
