-- The filter's own database (FilterDB in Conf/Config.txt): every table that FilterAPI.Database and the
-- programs' own SQL use. Permission columns are "b" + the permission name, as the permissions editor's
-- check boxes are named.
CREATE DATABASE Filter
GO

-- Chat logs, read by the chat viewer.
CREATE TABLE Filter..tGuild (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tAcademy (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tParty (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tWhisper (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, sID NVARCHAR(20) NOT NULL, sIDReceive NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tNormal (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, ZoneID NVARCHAR(10) NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tShout (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, ZoneID NVARCHAR(10) NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tRoar (nID INT IDENTITY(1,1) PRIMARY KEY, dDate DATETIME NOT NULL, ZoneID NVARCHAR(10) NOT NULL, sID NVARCHAR(20) NOT NULL, sMessage NVARCHAR(256) NOT NULL)
GO

-- One row a character, added on its first join; players may trade, use storage, pick up, vend and
-- drop by default, everything else is off until set in the permissions editor.
CREATE TABLE Filter..tPermissions (
    nCharNo INT NOT NULL PRIMARY KEY,
    bBypassChecks BIT NOT NULL DEFAULT 0,
    bSendAdmin BIT NOT NULL DEFAULT 0,
    bSendWorldMessages BIT NOT NULL DEFAULT 0,
    bCanTrade BIT NOT NULL DEFAULT 1,
    bCanStorage BIT NOT NULL DEFAULT 1,
    bCanGuildStorage BIT NOT NULL DEFAULT 1,
    bCanPickup BIT NOT NULL DEFAULT 1,
    bCanVend BIT NOT NULL DEFAULT 1,
    bCanDrop BIT NOT NULL DEFAULT 1,
    bUnstuck BIT NOT NULL DEFAULT 0,
    bTown BIT NOT NULL DEFAULT 0,
    bHidePlayers BIT NOT NULL DEFAULT 0,
    bLeaveGuild BIT NOT NULL DEFAULT 0,
    bDivorce BIT NOT NULL DEFAULT 0,
    bPortalNPC BIT NOT NULL DEFAULT 0,
    bPortableNPC BIT NOT NULL DEFAULT 0,
    bSpawnMob BIT NOT NULL DEFAULT 0,
    bSpawnMobMulti BIT NOT NULL DEFAULT 0,
    bSpawnMobAll BIT NOT NULL DEFAULT 0,
    bSpawnMobPlayer BIT NOT NULL DEFAULT 0,
    bItem BIT NOT NULL DEFAULT 0,
    bItemAll BIT NOT NULL DEFAULT 0,
    bGiveItem BIT NOT NULL DEFAULT 0,
    bTp BIT NOT NULL DEFAULT 0,
    bTpAll BIT NOT NULL DEFAULT 0,
    bMap BIT NOT NULL DEFAULT 0,
    bAbstate BIT NOT NULL DEFAULT 0,
    bKQReward BIT NOT NULL DEFAULT 0,
    bClearInv BIT NOT NULL DEFAULT 0,
    bDisconnect BIT NOT NULL DEFAULT 0,
    bSetLevel BIT NOT NULL DEFAULT 0,
    bRunCommand BIT NOT NULL DEFAULT 0,
    bCanWalk BIT NOT NULL DEFAULT 0,
    bProduceItems BIT NOT NULL DEFAULT 0,
    bMigrateZone BIT NOT NULL DEFAULT 0,
    bOtherCommands BIT NOT NULL DEFAULT 0
)
GO

-- Online characters, parties (one row a member, members of a party share sPartyID), rebirths (one
-- row a rebirth), and what the timers give or queue.
CREATE TABLE Filter..tLoggedInChars (sID NVARCHAR(20) NOT NULL)
CREATE TABLE Filter..tParties (nCharNo INT NOT NULL, sID NVARCHAR(20) NOT NULL, sPartyID NVARCHAR(20) NOT NULL)
CREATE TABLE Filter..tRebirth (nCharNo INT NOT NULL)
CREATE TABLE Filter..tPermanentAbstates (nCharNo INT NOT NULL, sIndex NVARCHAR(32) NOT NULL, nEffect TINYINT NOT NULL)
CREATE TABLE Filter..tSkillLearner (nCharNo INT NOT NULL, nSkillID INT NOT NULL)
CREATE TABLE Filter..tJoinMessages (nCharNo INT NOT NULL, sMessage NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tJoinCommands (nCharNo INT NOT NULL, sCommand NVARCHAR(256) NOT NULL)
CREATE TABLE Filter..tTaxLottery (nAmount BIGINT NOT NULL)
CREATE TABLE Filter..tDupeDetection (nCharNo INT NOT NULL, sReason NVARCHAR(64) NOT NULL)
GO

-- Zone extras: unlimited roars, lucky numbers, map rates, the server rates ("EXP", "ITEM") and the
-- maps where commands are not allowed.
CREATE TABLE Filter..tUnlimitedRoars (nCharNo INT NOT NULL)
CREATE TABLE Filter..tLuckyNumbers (nCharNo INT NOT NULL, nLuckyNo INT NOT NULL, dDate DATETIME NOT NULL)
CREATE TABLE Filter..tMapRate (sMap NVARCHAR(32) NOT NULL, nItemRate INT NOT NULL, nExpRate INT NOT NULL)
CREATE TABLE Filter..tRates (sName NVARCHAR(8) NOT NULL, nAmount INT NOT NULL)
CREATE TABLE Filter..tNoCommandMaps (sMap NVARCHAR(32) NOT NULL)
GO

-- Payments, and the currency and token tables named in Conf/SHN/Currencys.txt and Tokens.txt.
CREATE TABLE Filter..tSRPayment (nID BIGINT NOT NULL, nNew BIGINT NOT NULL, nTotal BIGINT NOT NULL, nOID BIGINT NOT NULL, sSig NVARCHAR(32) NOT NULL, nUserNo BIGINT NOT NULL)
CREATE TABLE Filter..tMallCoins (nUserNo INT NOT NULL, nAmount BIGINT NOT NULL)
CREATE TABLE Filter..tEventCoins (nCharNo INT NOT NULL, nAmount BIGINT NOT NULL)
CREATE TABLE Filter..tGoldTokens (nCharNo INT NOT NULL, nAmount BIGINT NOT NULL)
CREATE TABLE Filter..tSilverTokens (nUserNo INT NOT NULL, nAmount BIGINT NOT NULL)
GO
