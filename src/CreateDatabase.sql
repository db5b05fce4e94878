-- Creates the tables that SQLConverter fills, and the parts of speech and relation types it takes as given.
CREATE TABLE [PartsOfSpeech] (
    [PosId] TINYINT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(20) NOT NULL
);

CREATE TABLE [Categories] (
    [CategoryId] TINYINT NOT NULL PRIMARY KEY,
    [Name] NVARCHAR(50) NOT NULL,
    [PosId] TINYINT NOT NULL
);

CREATE TABLE [Words] (
    [WordId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [Lemma] NVARCHAR(100) NOT NULL,
    [WordCount] TINYINT NOT NULL
);
CREATE INDEX [IX_Words_Lemma] ON [Words] ([Lemma]);

CREATE TABLE [Synsets] (
    [SynsetId] INT NOT NULL PRIMARY KEY,
    [CategoryId] TINYINT NOT NULL,
    [PosId] TINYINT NOT NULL,
    [Glossary] NVARCHAR(1000) NULL
);

CREATE TABLE [Senses] (
    [SenseId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [WordId] INT NOT NULL,
    [SynsetId] INT NOT NULL,
    [Index] TINYINT NOT NULL,
    [Marker] NVARCHAR(2) NULL,
    [SenseNumber] SMALLINT NULL,
    [TagCount] INT NULL
);
CREATE INDEX [IX_Senses_WordId_SynsetId] ON [Senses] ([WordId], [SynsetId]);
CREATE INDEX [IX_Senses_SynsetId_Index] ON [Senses] ([SynsetId], [Index]);

CREATE TABLE [RelationTypes] (
    [RelationTypeId] TINYINT NOT NULL PRIMARY KEY,
    [Symbol] NVARCHAR(2) NOT NULL,
    [Name] NVARCHAR(50) NOT NULL
);

CREATE TABLE [Relations] (
    [RelationId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SourceWordId] INT NULL,
    [SourceSynsetId] INT NOT NULL,
    [TargetWordId] INT NULL,
    [TargetSynsetId] INT NOT NULL,
    [TypeId] TINYINT NOT NULL
);
CREATE INDEX [IX_Relations_SourceSynsetId_TargetSynsetId] ON [Relations] ([SourceSynsetId], [TargetSynsetId]);

CREATE TABLE [Exceptions] (
    [ExceptionId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [WordId] INT NOT NULL,
    [Exception] NVARCHAR(100) NOT NULL,
    [PosId] TINYINT NOT NULL
);

CREATE TABLE [Sentences] (
    [SentenceId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [WordNetId] INT NOT NULL,
    [IsFrame] BIT NOT NULL,
    [Text] NVARCHAR(200) NOT NULL
);
CREATE INDEX [IX_Sentences_WordNetId] ON [Sentences] ([WordNetId]);

CREATE TABLE [SenseSentenceAssociations] (
    [AssociationId] INT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    [SentenceId] INT NOT NULL,
    [SenseId] INT NOT NULL
);

INSERT INTO [PartsOfSpeech] ([PosId], [Name]) VALUES
    (1, 'noun'), (2, 'verb'), (3, 'adjective'), (4, 'adverb'), (5, 'adjective satellite');

-- CHAR(92) is the backslash, which MariaDB would take as an escape inside a literal.
INSERT INTO [RelationTypes] ([RelationTypeId], [Symbol], [Name]) VALUES
    (1, '!', 'antonym'), (2, '@', 'hypernym'), (3, '@i', 'instance_hypernym'), (4, '~', 'hyponym'),
    (5, '~i', 'instance_hyponym'), (6, '#m', 'member_holonym'), (7, '#s', 'substance_holonym'),
    (8, '#p', 'part_holonym'), (9, '%m', 'member_meronym'), (10, '%s', 'substance_meronym'),
    (11, '%p', 'part_meronym'), (12, '=', 'attribute'), (13, '&', 'similar_to'), (14, ';c', 'domain_topic'),
    (15, '-c', 'member_topic'), (16, ';r', 'domain_region'), (17, '-r', 'member_region'),
    (18, ';u', 'domain_usage'), (19, '-u', 'member_usage'), (20, '*', 'entailment'), (21, '>', 'cause'),
    (22, '^', 'also_see'), (23, '$', 'verb_group'), (24, '+', 'derivationally_related_form'),
    (25, '<', 'participle'), (26, CHAR(92), 'pertainym');
