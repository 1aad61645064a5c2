-- The service's database, created on first start at the path the settings name.
-- Grants (TokenRecord): a login with its protected secret and what the engine reported; username,
-- token, contact and scope hold the key owner's serial, subject, organisation and e-mail.
CREATE TABLE IF NOT EXISTS grants (
    id TEXT PRIMARY KEY,
    name TEXT NOT NULL UNIQUE,
    secret BLOB,
    description TEXT,
    username TEXT,
    token TEXT,
    contact TEXT,
    scope TEXT,
    expires_on TEXT,
    created_at TEXT
);
-- Subscriptions (Options), each published through one grant and keyed by a unique author;
-- keywords holds the status and version the start date.
CREATE TABLE IF NOT EXISTS subscriptions (
    name TEXT PRIMARY KEY,
    title TEXT,
    author TEXT UNIQUE,
    publisher TEXT,
    language TEXT,
    is_published INTEGER NOT NULL DEFAULT 0,
    url TEXT,
    path TEXT,
    notes TEXT,
    keywords TEXT,
    category TEXT,
    version TEXT
);
-- A subscription's members (Transaction), by its author: a key, a flag and a note.
CREATE TABLE IF NOT EXISTS members (
    owner TEXT NOT NULL,
    code TEXT NOT NULL,
    description TEXT NOT NULL DEFAULT '',
    is_active INTEGER NOT NULL DEFAULT 1,
    PRIMARY KEY (owner, code)
);
-- What a sync target wrote back for a subscription.
CREATE TABLE IF NOT EXISTS sync_status (
    subscription TEXT PRIMARY KEY,
    status TEXT,
    cursor TEXT,
    updated_at TEXT
);
