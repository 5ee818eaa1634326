/*
 * Provides the one SQL batch the service tests run when no branch exists yet, so it runs once per
 * database and later test inserts must not collide with these keys.
 */
namespace Elwig.Tests.Services;

/// <summary>
/// Base data the service tests share: one branch, place, KG, origin, two varieties, the 2024
/// season with one modifier, and members 1-3 (3 inactive).
/// </summary>
public static class ServiceTestData {
    /// <summary>
    /// Tests compute from these values: member 2 has 4 normal and 1 dormant share, all shares total
    /// 16, and GV's min_kg_per_ha of 4000 yields the 2400 kg in the area tooltip.
    /// </summary>
    public const string Sql = """
        INSERT INTO AT_gem (gkz, name) VALUES (1, 'Gemeinde');
        INSERT INTO AT_kg (kgnr, gkz, name) VALUES (1001, 1, 'Weinberg');
        INSERT INTO AT_ort (okz, name) VALUES (1, 'Weinort');
        INSERT INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
        INSERT INTO wine_origin (hkid, name) VALUES ('WLNO', 'Weinland');
        INSERT INTO wb_kg (kgnr) VALUES (1001);
        INSERT INTO branch (zwstid, name) VALUES ('X', 'Hauptstelle');
        INSERT INTO wine_variety (sortid, type, name) VALUES ('GV', 'W', 'Grüner Veltliner'), ('ZW', 'R', 'Zweigelt');
        INSERT INTO wine_attribute (attrid, name) VALUES ('K', 'Kabinett');
        INSERT INTO season (year, currency, bs_value) VALUES (2024, 'EUR', 5000);
        INSERT INTO modifier (year, modid, name) VALUES (2024, 'A', 'Zuschlag');
        INSERT INTO area_commitment_type (vtrgid, sortid, min_kg_per_ha) VALUES ('GV', 'GV', 4000), ('ZW', 'ZW', NULL);
        INSERT INTO member (mgnr, name, given_name, postal_dest, address, zwstid, business_shares, business_shares_dormant, active) VALUES
            (1, 'Müller', 'Anna', '2000-1', 'Gasse 1', 'X', 10, 0, TRUE),
            (2, 'Huber', 'Bernd', '2000-1', 'Gasse 2', 'X', 4, 1, TRUE),
            (3, 'Maier', 'Clara', '2000-1', 'Gasse 3', 'X', 2, 0, FALSE);
        """;
}
