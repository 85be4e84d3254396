-- The scoreboard tables that Datafeed reads (league, team) and writes (score, score_tag).
CREATE TABLE IF NOT EXISTS league (
    ID INT NOT NULL PRIMARY KEY,
    hubID INT NULL,
    datafeedChar VARCHAR(16) NULL
);

CREATE TABLE IF NOT EXISTS team (
    ID INT NOT NULL PRIMARY KEY,
    leagueID INT NOT NULL,
    datafeedChar VARCHAR(16) NULL
);

CREATE TABLE IF NOT EXISTS score (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    leagueID INT NOT NULL,
    hteamID INT NOT NULL,
    vteamID INT NOT NULL,
    gamestate VARCHAR(32) NOT NULL,
    hscore VARCHAR(16) NOT NULL,
    vscore VARCHAR(16) NOT NULL,
    output BOOLEAN NOT NULL,
    status VARCHAR(255) NOT NULL,
    gamestart DATETIME NOT NULL,
    expires DATETIME NOT NULL,
    onairstart DATETIME NOT NULL,
    datafeedID BIGINT NOT NULL
);

CREATE TABLE IF NOT EXISTS score_tag (
    ID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    scoreID INT NOT NULL,
    `key` VARCHAR(64) NOT NULL,
    `value` VARCHAR(255) NOT NULL,
    `type` VARCHAR(16) NOT NULL
);
