-- Schema version 1: created from an empty database file (version 0).
-- Keys that the program renumbers in place (member, branch, wine_attribute, wine_cultivation,
-- area_commitment_type, modifier, delivery_part, delivery_announcement) cascade on update.

CREATE TABLE client_parameter (
    param TEXT NOT NULL PRIMARY KEY,
    value TEXT
);
INSERT INTO client_parameter (param, value) VALUES ('ENABLE_TIME_TRIGGERS', '1');

CREATE TABLE currency (
    code   TEXT NOT NULL PRIMARY KEY,
    symbol TEXT
);
INSERT INTO currency (code, symbol) VALUES ('EUR', '€');

CREATE TABLE AT_gem (
    gkz  INTEGER NOT NULL PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE AT_kg (
    kgnr INTEGER NOT NULL PRIMARY KEY,
    gkz  INTEGER NOT NULL REFERENCES AT_gem (gkz),
    name TEXT NOT NULL
);

CREATE TABLE AT_ort (
    okz  INTEGER NOT NULL PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE AT_plz_dest (
    id      TEXT NOT NULL PRIMARY KEY,
    plz     INTEGER NOT NULL,
    okz     INTEGER NOT NULL REFERENCES AT_ort (okz),
    country INTEGER NOT NULL DEFAULT 40
);

CREATE VIEW postal_dest AS
SELECT country, id FROM AT_plz_dest;

CREATE TABLE wine_origin (
    hkid        TEXT NOT NULL PRIMARY KEY,
    parent_hkid TEXT REFERENCES wine_origin (hkid) ON UPDATE CASCADE,
    name        TEXT NOT NULL,
    level       INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE wb_gem (
    gkz  INTEGER NOT NULL PRIMARY KEY REFERENCES AT_gem (gkz),
    hkid TEXT NOT NULL REFERENCES wine_origin (hkid) ON UPDATE CASCADE
);

CREATE TABLE wb_gl (
    glnr INTEGER NOT NULL PRIMARY KEY,
    name TEXT NOT NULL
);

CREATE TABLE wb_kg (
    kgnr INTEGER NOT NULL PRIMARY KEY REFERENCES AT_kg (kgnr),
    glnr INTEGER REFERENCES wb_gl (glnr) ON DELETE SET NULL
);

CREATE TABLE wb_rd (
    kgnr INTEGER NOT NULL REFERENCES wb_kg (kgnr) ON DELETE CASCADE,
    rdnr INTEGER NOT NULL,
    name TEXT NOT NULL,
    PRIMARY KEY (kgnr, rdnr)
);

CREATE TABLE branch (
    zwstid      TEXT NOT NULL PRIMARY KEY,
    name        TEXT NOT NULL,
    country     INTEGER,
    postal_dest TEXT REFERENCES AT_plz_dest (id),
    address     TEXT,
    phone_nr    TEXT,
    fax_nr      TEXT,
    mobile_nr   TEXT
);

CREATE TABLE wine_quality_level (
    qualid       TEXT NOT NULL PRIMARY KEY,
    origin_level INTEGER NOT NULL,
    predicate    INTEGER NOT NULL DEFAULT FALSE,
    hidden       INTEGER NOT NULL DEFAULT FALSE,
    min_kmw      REAL,
    name         TEXT NOT NULL
);
INSERT INTO wine_quality_level (qualid, origin_level, predicate, hidden, min_kmw, name) VALUES
    ('WEI', 0, FALSE, FALSE, NULL, 'abgewertet'),
    ('RSW', 0, FALSE, TRUE,  NULL, 'Rebsortenwein'),
    ('LDW', 1, FALSE, FALSE, 14.0, 'Landwein'),
    ('QUW', 2, FALSE, FALSE, 15.0, 'Qualitätswein'),
    ('KAB', 2, FALSE, FALSE, 17.0, 'Kabinett'),
    ('SPL', 2, TRUE,  FALSE, 19.0, 'Spätlese'),
    ('AUL', 2, TRUE,  FALSE, 21.0, 'Auslese'),
    ('BAL', 2, TRUE,  FALSE, 25.0, 'Beerenauslese'),
    ('EIS', 2, TRUE,  FALSE, 25.0, 'Eiswein'),
    ('STR', 2, TRUE,  FALSE, 25.0, 'Strohwein'),
    ('AUB', 2, TRUE,  FALSE, 27.0, 'Ausbruch'),
    ('TBA', 2, TRUE,  FALSE, 30.0, 'Trockenbeerenauslese');

CREATE TABLE wine_variety (
    sortid     TEXT NOT NULL PRIMARY KEY,
    type       TEXT NOT NULL CHECK (type IN ('R', 'W')),
    name       TEXT NOT NULL,
    max_qualid TEXT REFERENCES wine_quality_level (qualid)
);

CREATE TABLE wine_attribute (
    attrid        TEXT NOT NULL PRIMARY KEY,
    name          TEXT NOT NULL,
    active        INTEGER NOT NULL DEFAULT TRUE,
    max_kg_per_ha INTEGER,
    strict        INTEGER NOT NULL DEFAULT FALSE,
    fill_lower    INTEGER NOT NULL DEFAULT 0,
    min_qualid    TEXT REFERENCES wine_quality_level (qualid),
    max_qualid    TEXT REFERENCES wine_quality_level (qualid)
);

CREATE TABLE wine_cultivation (
    cultid      TEXT NOT NULL PRIMARY KEY,
    name        TEXT NOT NULL,
    description TEXT,
    organic     INTEGER NOT NULL DEFAULT FALSE
);

CREATE TABLE season (
    year                           INTEGER NOT NULL PRIMARY KEY,
    currency                       TEXT NOT NULL REFERENCES currency (code) ON UPDATE CASCADE,
    precision                      INTEGER NOT NULL DEFAULT 2,
    max_kg_per_ha                  INTEGER NOT NULL DEFAULT 10000,
    vat_normal                     REAL NOT NULL DEFAULT 0.10,
    vat_flatrate                   REAL NOT NULL DEFAULT 0.13,
    min_kg_per_share               INTEGER,
    max_kg_per_share               INTEGER,
    min_kg_per_share_red           INTEGER,
    max_kg_per_share_red           INTEGER,
    min_kg_per_share_white         INTEGER,
    max_kg_per_share_white         INTEGER,
    penalty_per_kg                 INTEGER,
    penalty_amount                 INTEGER,
    penalty_none                   INTEGER,
    penalty_per_bs_amount          INTEGER,
    penalty_per_bs_none            INTEGER,
    bs_value                       INTEGER,
    calc_mode                      INTEGER NOT NULL DEFAULT 0,
    billing_allow_attrs_into_lower INTEGER NOT NULL DEFAULT FALSE,
    billing_avoid_underdeliveries  INTEGER NOT NULL DEFAULT FALSE,
    billing_honor_contracted       INTEGER NOT NULL DEFAULT FALSE
);

CREATE TABLE modifier (
    year     INTEGER NOT NULL REFERENCES season (year) ON DELETE CASCADE,
    modid    TEXT NOT NULL,
    ordering INTEGER NOT NULL DEFAULT 0,
    name     TEXT NOT NULL,
    abs      INTEGER,
    rel      REAL,
    active   INTEGER NOT NULL DEFAULT TRUE,
    redacted INTEGER NOT NULL DEFAULT FALSE,
    PRIMARY KEY (year, modid)
);

CREATE TABLE member (
    mgnr                    INTEGER NOT NULL PRIMARY KEY,
    predecessor_mgnr        INTEGER REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE SET NULL,
    prefix                  TEXT,
    given_name              TEXT,
    middle_names            TEXT,
    name                    TEXT NOT NULL,
    suffix                  TEXT,
    attn                    TEXT,
    juridical_pers          INTEGER NOT NULL DEFAULT FALSE,
    birthday                TEXT,
    deceased                INTEGER NOT NULL DEFAULT FALSE,
    entry_date              TEXT,
    exit_date               TEXT,
    business_shares         INTEGER NOT NULL DEFAULT 0,
    business_shares_red     INTEGER NOT NULL DEFAULT 0,
    business_shares_white   INTEGER NOT NULL DEFAULT 0,
    business_shares_dormant INTEGER NOT NULL DEFAULT 0,
    accounting_nr           TEXT,
    zwstid                  TEXT REFERENCES branch (zwstid) ON UPDATE CASCADE,
    lfbis_nr                TEXT,
    ustid_nr                TEXT,
    organic_operator_id     TEXT,
    organic_authority_code  TEXT,
    full_delivery           INTEGER NOT NULL DEFAULT FALSE,
    accounting              INTEGER NOT NULL DEFAULT FALSE,
    organic                 INTEGER NOT NULL DEFAULT FALSE,
    officer                 INTEGER NOT NULL DEFAULT FALSE,
    active                  INTEGER NOT NULL DEFAULT TRUE,
    iban                    TEXT,
    bic                     TEXT,
    country                 INTEGER NOT NULL DEFAULT 40,
    postal_dest             TEXT NOT NULL REFERENCES AT_plz_dest (id),
    address                 TEXT NOT NULL,
    default_kgnr            INTEGER REFERENCES wb_kg (kgnr),
    contact_postal          INTEGER NOT NULL DEFAULT TRUE,
    contact_email           INTEGER NOT NULL DEFAULT FALSE,
    comment                 TEXT,
    ctime                   INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime                   INTEGER NOT NULL DEFAULT (unixepoch()),
    xtime                   INTEGER,
    itime                   INTEGER
);

CREATE TABLE member_billing_address (
    mgnr        INTEGER NOT NULL PRIMARY KEY REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    name        TEXT NOT NULL,
    country     INTEGER NOT NULL DEFAULT 40,
    postal_dest TEXT NOT NULL REFERENCES AT_plz_dest (id),
    address     TEXT NOT NULL
);

CREATE TABLE member_telephone_number (
    mgnr    INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    nr      INTEGER NOT NULL,
    type    TEXT NOT NULL,
    number  TEXT NOT NULL,
    comment TEXT,
    PRIMARY KEY (mgnr, nr)
);

CREATE TABLE member_email_address (
    mgnr    INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    nr      INTEGER NOT NULL,
    address TEXT NOT NULL,
    comment TEXT,
    PRIMARY KEY (mgnr, nr)
);

-- Business share movements; from_type/to_type: 1 normal, 2 red, 3 white, 9 dormant.
CREATE TABLE member_history (
    histnr          INTEGER NOT NULL PRIMARY KEY,
    date_notice     TEXT NOT NULL,
    date_effective  TEXT,
    deduct_year     INTEGER,
    from_mgnr       INTEGER REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    from_type       INTEGER,
    to_mgnr         INTEGER REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    to_type         INTEGER,
    reason          TEXT NOT NULL,
    shares          INTEGER NOT NULL,
    value_per_share INTEGER,
    comment         TEXT
);

CREATE TABLE area_commitment_type (
    vtrgid         TEXT NOT NULL PRIMARY KEY,
    sortid         TEXT NOT NULL REFERENCES wine_variety (sortid) ON UPDATE CASCADE,
    attrid         TEXT REFERENCES wine_attribute (attrid) ON UPDATE CASCADE,
    disc           TEXT,
    min_kg_per_ha  INTEGER,
    penalty_per_kg INTEGER,
    penalty_amount INTEGER,
    penalty_none   INTEGER,
    UNIQUE (sortid, attrid, disc)
);

CREATE TABLE area_commitment_contract (
    fbnr    INTEGER NOT NULL PRIMARY KEY,
    kgnr    INTEGER NOT NULL REFERENCES wb_kg (kgnr),
    rdnr    INTEGER,
    comment TEXT,
    ctime   INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime   INTEGER NOT NULL DEFAULT (unixepoch()),
    xtime   INTEGER,
    itime   INTEGER,
    FOREIGN KEY (kgnr, rdnr) REFERENCES wb_rd (kgnr, rdnr) ON UPDATE CASCADE
);

CREATE TABLE area_commitment (
    fbnr      INTEGER NOT NULL REFERENCES area_commitment_contract (fbnr) ON UPDATE CASCADE ON DELETE CASCADE,
    revnr     INTEGER NOT NULL,
    mgnr      INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    vtrgid    TEXT NOT NULL REFERENCES area_commitment_type (vtrgid) ON UPDATE CASCADE,
    cultid    TEXT REFERENCES wine_cultivation (cultid) ON UPDATE CASCADE,
    area      INTEGER NOT NULL,
    gstnr     TEXT NOT NULL,
    year_from INTEGER,
    year_to   INTEGER,
    ctime     INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime     INTEGER NOT NULL DEFAULT (unixepoch()),
    xtime     INTEGER,
    itime     INTEGER,
    PRIMARY KEY (fbnr, revnr)
);

CREATE TABLE delivery (
    year    INTEGER NOT NULL REFERENCES season (year),
    did     INTEGER NOT NULL,
    date    TEXT NOT NULL,
    time    TEXT,
    zwstid  TEXT NOT NULL REFERENCES branch (zwstid) ON UPDATE CASCADE,
    lnr     INTEGER NOT NULL,
    lsnr    TEXT NOT NULL UNIQUE,
    mgnr    INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE,
    comment TEXT,
    ctime   INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime   INTEGER NOT NULL DEFAULT (unixepoch()),
    xtime   INTEGER,
    itime   INTEGER,
    PRIMARY KEY (year, did)
);

CREATE TABLE delivery_part (
    year            INTEGER NOT NULL,
    did             INTEGER NOT NULL,
    dpnr            INTEGER NOT NULL,
    sortid          TEXT NOT NULL REFERENCES wine_variety (sortid) ON UPDATE CASCADE,
    attrid          TEXT REFERENCES wine_attribute (attrid) ON UPDATE CASCADE,
    cultid          TEXT REFERENCES wine_cultivation (cultid) ON UPDATE CASCADE,
    weight          INTEGER NOT NULL,
    kmw             REAL NOT NULL,
    qualid          TEXT NOT NULL REFERENCES wine_quality_level (qualid),
    hkid            TEXT NOT NULL REFERENCES wine_origin (hkid) ON UPDATE CASCADE,
    kgnr            INTEGER REFERENCES wb_kg (kgnr),
    rdnr            INTEGER,
    net_weight      INTEGER NOT NULL DEFAULT FALSE,
    manual_weighing INTEGER NOT NULL DEFAULT FALSE,
    hand_picked     INTEGER,
    contracted      INTEGER,
    unloading       TEXT,
    temperature     REAL,
    acid            REAL,
    scale_id        TEXT,
    weighing_data   TEXT,
    weighing_reason TEXT,
    comment         TEXT,
    ctime           INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime           INTEGER NOT NULL DEFAULT (unixepoch()),
    xtime           INTEGER,
    itime           INTEGER,
    PRIMARY KEY (year, did, dpnr),
    FOREIGN KEY (year, did) REFERENCES delivery (year, did) ON UPDATE CASCADE ON DELETE CASCADE,
    FOREIGN KEY (kgnr, rdnr) REFERENCES wb_rd (kgnr, rdnr) ON UPDATE CASCADE
);

-- The weight of a part split into buckets; discr '_' is the unbound rest.
CREATE TABLE delivery_part_bucket (
    year  INTEGER NOT NULL,
    did   INTEGER NOT NULL,
    dpnr  INTEGER NOT NULL,
    bktnr INTEGER NOT NULL,
    discr TEXT NOT NULL,
    value INTEGER NOT NULL,
    PRIMARY KEY (year, did, dpnr, bktnr),
    FOREIGN KEY (year, did, dpnr) REFERENCES delivery_part (year, did, dpnr) ON UPDATE CASCADE ON DELETE CASCADE
);

-- applied: the modifier was taken into account by a committed payment.
CREATE TABLE delivery_part_mod (
    year    INTEGER NOT NULL,
    did     INTEGER NOT NULL,
    dpnr    INTEGER NOT NULL,
    modid   TEXT NOT NULL,
    applied INTEGER NOT NULL DEFAULT FALSE,
    PRIMARY KEY (year, did, dpnr, modid),
    FOREIGN KEY (year, did, dpnr) REFERENCES delivery_part (year, did, dpnr) ON UPDATE CASCADE ON DELETE CASCADE,
    FOREIGN KEY (year, modid) REFERENCES modifier (year, modid) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE delivery_schedule (
    year        INTEGER NOT NULL REFERENCES season (year),
    dsnr        INTEGER NOT NULL,
    date        TEXT NOT NULL,
    zwstid      TEXT NOT NULL REFERENCES branch (zwstid) ON UPDATE CASCADE,
    description TEXT NOT NULL,
    max_weight  INTEGER,
    cancelled   INTEGER NOT NULL DEFAULT FALSE,
    attrid      TEXT REFERENCES wine_attribute (attrid) ON UPDATE CASCADE,
    cultid      TEXT REFERENCES wine_cultivation (cultid) ON UPDATE CASCADE,
    ancmt_from  INTEGER,
    ancmt_to    INTEGER,
    PRIMARY KEY (year, dsnr)
);

CREATE TABLE delivery_schedule_wine_variety (
    year   INTEGER NOT NULL,
    dsnr   INTEGER NOT NULL,
    sortid TEXT NOT NULL REFERENCES wine_variety (sortid) ON UPDATE CASCADE ON DELETE CASCADE,
    priority INTEGER NOT NULL DEFAULT 1, -- 1: main variety, 2: other variety
    PRIMARY KEY (year, dsnr, sortid),
    FOREIGN KEY (year, dsnr) REFERENCES delivery_schedule (year, dsnr) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE delivery_announcement (
    year   INTEGER NOT NULL,
    dsnr   INTEGER NOT NULL,
    mgnr   INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    sortid TEXT NOT NULL REFERENCES wine_variety (sortid) ON UPDATE CASCADE,
    weight INTEGER NOT NULL,
    type   TEXT NOT NULL,
    ctime  INTEGER NOT NULL DEFAULT (unixepoch()),
    mtime  INTEGER NOT NULL DEFAULT (unixepoch()),
    PRIMARY KEY (year, dsnr, mgnr, sortid),
    FOREIGN KEY (year, dsnr) REFERENCES delivery_schedule (year, dsnr) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE payment_variant (
    year          INTEGER NOT NULL REFERENCES season (year) ON DELETE CASCADE,
    avnr          INTEGER NOT NULL,
    name          TEXT NOT NULL,
    date          TEXT NOT NULL,
    transfer_date TEXT,
    test_variant  INTEGER NOT NULL DEFAULT TRUE,
    calc_time     INTEGER,
    comment       TEXT,
    data          TEXT NOT NULL,
    PRIMARY KEY (year, avnr)
);

CREATE TABLE payment_member (
    year       INTEGER NOT NULL,
    avnr       INTEGER NOT NULL,
    mgnr       INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    net_amount INTEGER NOT NULL,
    amount     INTEGER NOT NULL,
    PRIMARY KEY (year, avnr, mgnr),
    FOREIGN KEY (year, avnr) REFERENCES payment_variant (year, avnr) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE payment_delivery_part (
    year       INTEGER NOT NULL,
    did        INTEGER NOT NULL,
    dpnr       INTEGER NOT NULL,
    avnr       INTEGER NOT NULL,
    net_amount INTEGER NOT NULL,
    amount     INTEGER NOT NULL,
    PRIMARY KEY (year, did, dpnr, avnr),
    FOREIGN KEY (year, did, dpnr) REFERENCES delivery_part (year, did, dpnr) ON UPDATE CASCADE ON DELETE CASCADE,
    FOREIGN KEY (year, avnr) REFERENCES payment_variant (year, avnr) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE payment_delivery_part_bucket (
    year   INTEGER NOT NULL,
    did    INTEGER NOT NULL,
    dpnr   INTEGER NOT NULL,
    bktnr  INTEGER NOT NULL,
    avnr   INTEGER NOT NULL,
    price  INTEGER NOT NULL,
    amount INTEGER NOT NULL,
    PRIMARY KEY (year, did, dpnr, bktnr, avnr),
    FOREIGN KEY (year, did, dpnr, bktnr) REFERENCES delivery_part_bucket (year, did, dpnr, bktnr) ON UPDATE CASCADE ON DELETE CASCADE,
    FOREIGN KEY (year, did, dpnr, avnr) REFERENCES payment_delivery_part (year, did, dpnr, avnr) ON UPDATE CASCADE ON DELETE CASCADE
);

CREATE TABLE payment_custom (
    year    INTEGER NOT NULL REFERENCES season (year) ON DELETE CASCADE,
    mgnr    INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE ON DELETE CASCADE,
    amount  INTEGER NOT NULL,
    comment TEXT,
    PRIMARY KEY (year, mgnr)
);

-- Amounts of credit notes are stored with 2 decimal places.
CREATE TABLE credit (
    year            INTEGER NOT NULL,
    tgnr            INTEGER NOT NULL,
    avnr            INTEGER NOT NULL,
    mgnr            INTEGER NOT NULL REFERENCES member (mgnr) ON UPDATE CASCADE,
    net_amount      INTEGER NOT NULL,
    prev_net_amount INTEGER,
    vat             REAL NOT NULL,
    vat_amount      INTEGER NOT NULL,
    gross_amount    INTEGER NOT NULL,
    modifiers       INTEGER,
    prev_modifiers  INTEGER,
    amount          INTEGER NOT NULL,
    shares_penalty  INTEGER,
    ac_penalty      INTEGER,
    auto_shares     INTEGER,
    custom_mod      INTEGER,
    PRIMARY KEY (year, tgnr),
    UNIQUE (year, avnr, mgnr),
    FOREIGN KEY (year, avnr) REFERENCES payment_variant (year, avnr) ON UPDATE CASCADE ON DELETE CASCADE
);

-- ctime/mtime: set on insert by the column defaults, mtime on every update by the triggers below,
-- unless the client parameter ENABLE_TIME_TRIGGERS is '0' (e.g. while the sync marks exports).
CREATE TRIGGER t_member_u AFTER UPDATE ON member FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE member SET mtime = unixepoch() WHERE mgnr = NEW.mgnr; END;

CREATE TRIGGER t_area_commitment_contract_u AFTER UPDATE ON area_commitment_contract FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE area_commitment_contract SET mtime = unixepoch() WHERE fbnr = NEW.fbnr; END;

CREATE TRIGGER t_area_commitment_u AFTER UPDATE ON area_commitment FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE area_commitment SET mtime = unixepoch() WHERE (fbnr, revnr) = (NEW.fbnr, NEW.revnr); END;

CREATE TRIGGER t_delivery_u AFTER UPDATE ON delivery FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE delivery SET mtime = unixepoch() WHERE (year, did) = (NEW.year, NEW.did); END;

CREATE TRIGGER t_delivery_part_u AFTER UPDATE ON delivery_part FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE delivery_part SET mtime = unixepoch() WHERE (year, did, dpnr) = (NEW.year, NEW.did, NEW.dpnr); END;

CREATE TRIGGER t_delivery_announcement_u AFTER UPDATE ON delivery_announcement FOR EACH ROW
WHEN NEW.mtime = OLD.mtime AND (SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS') = '1'
BEGIN UPDATE delivery_announcement SET mtime = unixepoch() WHERE (year, dsnr, mgnr, sortid) = (NEW.year, NEW.dsnr, NEW.mgnr, NEW.sortid); END;

-- The seasons, and the season after the last one with its values, so that area commitments can
-- be shown for a season before it is created.
CREATE VIEW v_virtual_season AS
SELECT year, max_kg_per_ha FROM season
UNION ALL
SELECT year + 1, max_kg_per_ha FROM season
WHERE year = (SELECT MAX(year) FROM season);

-- One row per delivery part. modifiers: the modids, comma-separated; oe from kmw; abgewertet:
-- depreciated to WEI; attribute_prio: parts with a strict attribute first, then other attributes.
CREATE VIEW v_delivery AS
SELECT p.year, p.did, p.dpnr, d.date, d.time, d.zwstid, d.lnr, d.lsnr, d.mgnr,
       p.sortid, p.attrid, p.cultid, p.qualid, p.hkid, p.kgnr, p.rdnr,
       p.weight, p.net_weight, p.kmw, ROUND(p.kmw * (4.54 + 0.022 * p.kmw), 0) AS oe,
       (SELECT GROUP_CONCAT(m.modid, ',') FROM delivery_part_mod m
        WHERE (m.year, m.did, m.dpnr) = (p.year, p.did, p.dpnr)) AS modifiers,
       (p.qualid = 'WEI') AS abgewertet,
       IIF(p.attrid IS NULL, 0, 1 + COALESCE(a.strict, 0)) AS attribute_prio
FROM delivery d
    JOIN delivery_part p ON (p.year, p.did) = (d.year, d.did)
    LEFT JOIN wine_attribute a ON a.attrid = p.attrid;

-- Buckets: variety and attribute of the commitment type (e.g. "GV" or "GVK").
CREATE VIEW v_area_commitment_bucket_strict AS
SELECT s.year, c.mgnr, t.sortid || COALESCE(t.attrid, '') AS bucket,
       SUM(c.area) AS area,
       SUM(CAST(ROUND(c.area * COALESCE(t.min_kg_per_ha, 0) / 10000.0, 0) AS INTEGER)) AS min_kg,
       SUM(CAST(ROUND(c.area * MIN(COALESCE(a.max_kg_per_ha, s.max_kg_per_ha), s.max_kg_per_ha) / 10000.0, 0) AS INTEGER)) AS max_kg
FROM v_virtual_season s
    JOIN area_commitment c ON (c.year_from IS NULL OR c.year_from <= s.year) AND (c.year_to IS NULL OR c.year_to >= s.year)
    JOIN area_commitment_type t ON t.vtrgid = c.vtrgid
    LEFT JOIN wine_attribute a ON a.attrid = t.attrid
GROUP BY s.year, c.mgnr, bucket;

CREATE VIEW v_delivery_bucket_strict AS
SELECT year, mgnr, sortid || COALESCE(attrid, '') AS bucket, SUM(weight) AS weight
FROM v_delivery
GROUP BY year, mgnr, bucket;

CREATE VIEW v_under_delivery AS
SELECT c.year, c.mgnr, c.bucket, c.min_kg, COALESCE(d.weight, 0) AS weight
FROM v_area_commitment_bucket_strict c
    LEFT JOIN v_delivery_bucket_strict d ON (d.year, d.mgnr, d.bucket) = (c.year, c.mgnr, c.bucket)
WHERE COALESCE(d.weight, 0) < c.min_kg;

CREATE VIEW v_stat_member AS
SELECT d.year, d.mgnr, SUM(d.weight) AS weight_total,
       SUM(IIF(v.type = 'R', d.weight, 0)) AS weight_red,
       SUM(IIF(v.type = 'W', d.weight, 0)) AS weight_white
FROM v_delivery d
    JOIN wine_variety v ON v.sortid = d.sortid
GROUP BY d.year, d.mgnr;

-- The weights of the buckets (calculated by the billing), bound or not.
CREATE VIEW v_stat_total AS
SELECT d.year, d.zwstid, v.type, d.sortid, d.attrid, d.cultid, d.qualid,
       IIF(b.discr = '_', 'ungebunden', 'gebunden') AS contracted, SUM(b.value) AS weight
FROM v_delivery d
    JOIN wine_variety v ON v.sortid = d.sortid
    JOIN delivery_part_bucket b ON (b.year, b.did, b.dpnr) = (d.year, d.did, d.dpnr)
WHERE b.value > 0
GROUP BY d.year, d.zwstid, v.type, d.sortid, d.attrid, d.cultid, d.qualid, contracted;

-- The business shares a member holds in a season: the movements of the history effective by the
-- end of the year; members without any history entry hold the shares of their member row.
CREATE VIEW v_member_history AS
SELECT s.year, m.mgnr,
       IIF(x.mgnr IS NULL, m.business_shares, COALESCE(SUM(IIF(h.to_mgnr = m.mgnr AND h.to_type = 1, h.shares, 0) - IIF(h.from_mgnr = m.mgnr AND h.from_type = 1, h.shares, 0)), 0)) AS shares,
       IIF(x.mgnr IS NULL, m.business_shares_red, COALESCE(SUM(IIF(h.to_mgnr = m.mgnr AND h.to_type = 2, h.shares, 0) - IIF(h.from_mgnr = m.mgnr AND h.from_type = 2, h.shares, 0)), 0)) AS shares_red,
       IIF(x.mgnr IS NULL, m.business_shares_white, COALESCE(SUM(IIF(h.to_mgnr = m.mgnr AND h.to_type = 3, h.shares, 0) - IIF(h.from_mgnr = m.mgnr AND h.from_type = 3, h.shares, 0)), 0)) AS shares_white,
       IIF(x.mgnr IS NULL, m.business_shares_dormant, COALESCE(SUM(IIF(h.to_mgnr = m.mgnr AND h.to_type = 9, h.shares, 0) - IIF(h.from_mgnr = m.mgnr AND h.from_type = 9, h.shares, 0)), 0)) AS shares_dormant
FROM season s
    CROSS JOIN member m
    LEFT JOIN (SELECT DISTINCT from_mgnr AS mgnr FROM member_history WHERE from_mgnr IS NOT NULL
               UNION SELECT DISTINCT to_mgnr FROM member_history WHERE to_mgnr IS NOT NULL) x ON x.mgnr = m.mgnr
    LEFT JOIN member_history h ON m.mgnr IN (h.from_mgnr, h.to_mgnr)
                              AND COALESCE(h.date_effective, h.date_notice) <= s.year || '-12-31'
GROUP BY s.year, m.mgnr;
