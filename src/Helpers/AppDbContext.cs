/*
 * An Entity Framework Core context over one SQLite file. The file path is read again for each new
 * context: DatabaseFileOverride first, else the config through a partial method, and with neither
 * the context cannot be configured. Each context connects with foreign keys enforced and
 * lazy-loading proxies, and OnModelCreating sets which navigations load automatically and maps the
 * schedule–variety join table. The Fetch methods return ordered async streams, the Next methods
 * give the next free number as highest plus one, and the area commitment buckets are read by raw
 * SQL and cached in the context per year.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

using Elwig.Models.Dtos;
using Elwig.Models.Entities;

namespace Elwig.Helpers;

/// <summary>
/// The database of the program: one short-lived context per job (`using var ctx = new
/// AppDbContext()`). Navigations load lazily; the ones nearly every caller reads are included
/// automatically.
/// </summary>
public partial class AppDbContext : DbContext
{
    public DbSet<Member> Members => Set<Member>();
    public DbSet<BillingAddr> BillingAddresses => Set<BillingAddr>();
    public DbSet<MemberTelNr> MemberTelephoneNrs => Set<MemberTelNr>();
    public DbSet<MemberEmailAddr> MemberEmailAddrs => Set<MemberEmailAddr>();
    public DbSet<MemberHistory> MemberHistory => Set<MemberHistory>();
    public DbSet<AT_Kg> Katastralgemeinden => Set<AT_Kg>();
    public DbSet<WbKg> WbKgs => Set<WbKg>();
    public DbSet<WbRd> WbRde => Set<WbRd>();
    public DbSet<WbGl> WbGls => Set<WbGl>();
    public DbSet<WineOrigin> WineOrigins => Set<WineOrigin>();
    public DbSet<Branch> Branches => Set<Branch>();
    public DbSet<Currency> Currencies => Set<Currency>();
    public DbSet<Season> Seasons => Set<Season>();
    public DbSet<Modifier> Modifiers => Set<Modifier>();
    public DbSet<WineVar> WineVarieties => Set<WineVar>();
    public DbSet<WineAttr> WineAttributes => Set<WineAttr>();
    public DbSet<WineCult> WineCultivations => Set<WineCult>();
    public DbSet<WineQualLevel> WineQualityLevels => Set<WineQualLevel>();
    public DbSet<AreaCmt> AreaCommitments => Set<AreaCmt>();
    public DbSet<AreaCmtContract> AreaCommitmentContracts => Set<AreaCmtContract>();
    public DbSet<AreaCmtType> AreaCommitmentTypes => Set<AreaCmtType>();
    public DbSet<Delivery> Deliveries => Set<Delivery>();
    public DbSet<DeliveryPart> DeliveryParts => Set<DeliveryPart>();
    public DbSet<DeliveryPartBucket> DeliveryPartBuckets => Set<DeliveryPartBucket>();
    public DbSet<DeliveryPartModifier> DeliveryPartModifiers => Set<DeliveryPartModifier>();
    public DbSet<DeliverySchedule> DeliverySchedules => Set<DeliverySchedule>();
    public DbSet<DeliveryAncmt> DeliveryAnnouncements => Set<DeliveryAncmt>();
    public DbSet<PaymentVar> PaymentVariants => Set<PaymentVar>();
    public DbSet<PaymentMember> MemberPayments => Set<PaymentMember>();
    public DbSet<PaymentDeliveryPart> PaymentDeliveryParts => Set<PaymentDeliveryPart>();
    public DbSet<Credit> Credits => Set<Credit>();

    // Keyless rows of the reports, filled with FromSql.
    public DbSet<OverUnderDeliveryRow> OverUnderDeliveryRows => Set<OverUnderDeliveryRow>();
    /// <summary>
    /// Keyless report rows like those above; nothing in this class fills them.
    /// </summary>
    public DbSet<AreaCmtUnderDeliveryRowSingle> AreaCmtUnderDeliveryRows => Set<AreaCmtUnderDeliveryRowSingle>();
    public DbSet<MemberAreaCmtsRow> MemberAreaCmtsRows => Set<MemberAreaCmtsRow>();
    public DbSet<MemberAreaCmtTotalsRowSingle> MemberAreaCmtTotalsRows => Set<MemberAreaCmtTotalsRowSingle>();
    public DbSet<MemberDeliveryPerVarietyRowSingle> MemberDeliveryPerVariantRows => Set<MemberDeliveryPerVarietyRowSingle>();
    public DbSet<WeightBreakdownRow> WeightBreakDownRows => Set<WeightBreakdownRow>();
    public DbSet<CreditNoteDeliveryRowSingle> CreditNoteDeliveryRows => Set<CreditNoteDeliveryRowSingle>();
    public DbSet<CreditNoteRowSingle> CreditNoteRows => Set<CreditNoteRowSingle>();

    /// <summary>
    /// Tests point the program at a database file of their own with this; when null, the path
    /// comes from the config file.
    /// </summary>
    public static string? DatabaseFileOverride { get; set; }

    /// <summary>
    /// Read for each new context through ConnectionString, so setting the override affects only
    /// contexts created afterwards.
    /// </summary>
    public static string DatabaseFile
    {
        get
        {
            var path = DatabaseFileOverride;
            // If no implementation of the partial method is compiled, C# drops the call, path
            // stays null and the exception below is thrown.
            if (path is null) ReadConfigDatabaseFile(ref path);
            return path ?? throw new InvalidOperationException("No database file configured");
        }
    }

    /// <summary>
    /// The one read of App.Config (in AppDbContext.Config.cs, which joins the build with App).
    /// </summary>
    static partial void ReadConfigDatabaseFile(ref string? path);
    /// <summary>
    /// Same pattern for the own branch id; without an implementation the value stays null.
    /// </summary>
    static partial void ReadOwnZwstId(ref string? zwstid);

    /// <summary>
    /// ReadWrite without Create makes SQLite fail on a missing file instead of creating an empty
    /// one; ForeignKeys turns on key checks for each connection.
    /// </summary>
    public static string ConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = DatabaseFile,
        Mode = SqliteOpenMode.ReadWrite,
        ForeignKeys = true,
    }.ToString();

    /// <summary>
    /// Year → member number → bucket name → bucket; held per context instance, so a new context
    /// queries afresh.
    /// </summary>
    private readonly Dictionary<int, Dictionary<int, Dictionary<string, AreaCmtBucket>>> _memberAreaCmtBuckets = [];

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // With the proxies, a navigation not loaded with the query is fetched on first access,
        // which needs this context still open.
        optionsBuilder.UseSqlite(ConnectionString).UseLazyLoadingProxies();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Queries of Member load these navigations unless auto-includes are ignored; together with
        // PostalDest → AtPlz → Ort below, a member's address comes complete in one query.
        modelBuilder.Entity<Member>().Navigation(m => m.PostalDest).AutoInclude();
        modelBuilder.Entity<Member>().Navigation(m => m.BillingAddress).AutoInclude();
        modelBuilder.Entity<Member>().Navigation(m => m.Branch).AutoInclude();
        modelBuilder.Entity<Member>().Navigation(m => m.DefaultWbKg).AutoInclude();
        modelBuilder.Entity<Member>().Navigation(m => m.TelephoneNumbers).AutoInclude();
        modelBuilder.Entity<Member>().Navigation(m => m.EmailAddresses).AutoInclude();
        modelBuilder.Entity<Season>().Navigation(s => s.Currency).AutoInclude();
        modelBuilder.Entity<Modifier>().Navigation(m => m.Season).AutoInclude();
        // Season in turn auto-includes Currency, so a loaded variant carries both.
        modelBuilder.Entity<PaymentVar>().Navigation(v => v.Season).AutoInclude();
        modelBuilder.Entity<WineAttr>().Navigation(a => a.MinQualityLevel).AutoInclude();
        modelBuilder.Entity<WineAttr>().Navigation(a => a.MaxQualityLevel).AutoInclude();
        modelBuilder.Entity<BillingAddr>().Navigation(a => a.PostalDest).AutoInclude();
        modelBuilder.Entity<Branch>().Navigation(b => b.PostalDest).AutoInclude();
        modelBuilder.Entity<PostalDest>().Navigation(p => p.AtPlz).AutoInclude();
        modelBuilder.Entity<AT_PlzDest>().Navigation(p => p.Ort).AutoInclude();
        modelBuilder.Entity<DeliveryPart>().Navigation(p => p.Variety).AutoInclude();
        modelBuilder.Entity<DeliveryPart>().Navigation(p => p.Attribute).AutoInclude();
        modelBuilder.Entity<DeliveryPart>().Navigation(p => p.Cultivation).AutoInclude();
        modelBuilder.Entity<DeliveryPart>().Navigation(p => p.Quality).AutoInclude();
        modelBuilder.Entity<AreaCmt>().Navigation(a => a.AreaCmtType).AutoInclude();
        modelBuilder.Entity<AreaCmt>().Navigation(a => a.WineCult).AutoInclude();
        modelBuilder.Entity<AreaCmtType>().Navigation(t => t.WineVar).AutoInclude();
        modelBuilder.Entity<AreaCmtType>().Navigation(t => t.WineAttr).AutoInclude();
        modelBuilder.Entity<AreaCmtContract>().Navigation(c => c.Kg).AutoInclude();
        modelBuilder.Entity<AreaCmtContract>().Navigation(c => c.Rd).AutoInclude();
        modelBuilder.Entity<WbKg>().Navigation(k => k.AtKg).AutoInclude();
        modelBuilder.Entity<DeliverySchedule>().Navigation(s => s.Branch).AutoInclude();
        modelBuilder.Entity<DeliverySchedule>().Navigation(s => s.Attribute).AutoInclude();
        modelBuilder.Entity<DeliverySchedule>().Navigation(s => s.Cultivation).AutoInclude();
        // Many-to-many through the table delivery_schedule_wine_variety: sortid points to the
        // variety, (year, dsnr) to the schedule; WineVar has no back navigation.
        modelBuilder.Entity<DeliverySchedule>().HasMany(s => s.Varieties).WithMany()
            .UsingEntity("delivery_schedule_wine_variety",
                r => r.HasOne(typeof(WineVar)).WithMany().HasForeignKey("sortid"),
                l => l.HasOne(typeof(DeliverySchedule)).WithMany().HasForeignKey("year", "dsnr"));
        modelBuilder.Entity<DeliverySchedule>().Navigation(s => s.Varieties).AutoInclude();
    }

    /// <summary>
    /// Opens a raw connection apart from any context; the caller owns it and must dispose it.
    /// </summary>
    public static async Task<SqliteConnection> ConnectAsync()
    {
        var cnx = new SqliteConnection(ConnectionString);
        await cnx.OpenAsync();
        return cnx;
    }

    /// <summary>
    /// With a member number that member is returned whether active or not; otherwise inactive
    /// members are left out unless showInactive. Order is name, given name, then number.
    /// </summary>
    public IAsyncEnumerable<Member> FetchMembers(int? mgnr = null, bool showInactive = false, bool includeAdmAssocMembers = false, bool? isCustomer = null, bool unfilteredInactive = false)
    {
        var q = Members.AsQueryable();
        if (mgnr is not null) q = q.Where(m => m.MgNr == mgnr);
        else if (!showInactive) q = q.Where(m => m.IsActive);
        return q.OrderBy(m => m.Name).ThenBy(m => m.GivenName).ThenBy(m => m.MgNr).AsAsyncEnumerable();
    }

    /// <summary>
    /// Both filters combine: with a zwstid and onlyOwnBranch only a branch that is both can match.
    /// </summary>
    public IAsyncEnumerable<Branch> FetchBranches(string? zwstid = null, bool fullList = false, bool onlyOwnBranch = false)
    {
        var q = Branches.AsQueryable();
        if (zwstid is not null) q = q.Where(b => b.ZwstId == zwstid);
        if (onlyOwnBranch)
        {
            string? own = null;
            ReadOwnZwstId(ref own);
            q = q.Where(b => b.ZwstId == own);
        }
        return q.OrderBy(b => b.Name).AsAsyncEnumerable();
    }

    /// <summary>
    /// Newest season first; the full list also loads each season's currency and modifiers.
    /// </summary>
    public IAsyncEnumerable<Season> FetchSeasons(int? year = null, bool fullList = false)
    {
        // Newest first; only the full list is passed through WithDates.
        var q = Seasons.AsQueryable();
        if (year is not null) q = q.Where(s => s.Year == year);
        if (fullList) q = q.Include(s => s.Currency).Include(s => s.Modifiers);
        return fullList ? WithDates(q.OrderByDescending(s => s.Year).AsAsyncEnumerable()) : q.OrderByDescending(s => s.Year).AsAsyncEnumerable();
    }

    /// <summary>
    /// Sets the dates of each season's first and last delivery, queried as such.
    /// </summary>
    private async IAsyncEnumerable<Season> WithDates(IAsyncEnumerable<Season> seasons)
    {
        // One grouped query over all deliveries before the seasons stream; min and max of the
        // yyyy-MM-dd strings are the earliest and latest dates, since that format sorts
        // chronologically.
        var dates = await Deliveries.GroupBy(d => d.Year)
            .Select(g => new { Year = g.Key, Start = g.Min(d => d.DateString), End = g.Max(d => d.DateString) })
            .ToDictionaryAsync(g => g.Year);
        await foreach (var s in seasons)
        {
            // Seasons without deliveries keep the dates they had; ParseExact throws for a stored
            // date in any other format.
            if (dates.TryGetValue(s.Year, out var d))
                (s.StartDate, s.EndDate) = (DateOnly.ParseExact(d.Start, "yyyy-MM-dd"), DateOnly.ParseExact(d.End, "yyyy-MM-dd"));
            yield return s;
        }
    }

    public IAsyncEnumerable<WineVar> FetchWineVarieties() =>
        WineVarieties.OrderBy(v => v.Name).AsAsyncEnumerable();

    /// <summary>
    /// With active false no attribute is filtered out.
    /// </summary>
    public IAsyncEnumerable<WineAttr> FetchWineAttributes(bool active = false) =>
        WineAttributes.Where(a => !active || a.IsActive).OrderBy(a => a.Name).AsAsyncEnumerable();

    public IAsyncEnumerable<WineCult> FetchWineCultivations() =>
        WineCultivations.OrderBy(c => c.Name).AsAsyncEnumerable();

    /// <summary>
    /// Lowest level first, ordered by minimum KMW; hidden levels only when asked for.
    /// </summary>
    public IAsyncEnumerable<WineQualLevel> FetchWineQualityLevels(bool includeHidden = false) =>
        WineQualityLevels.Where(q => includeHidden || !q.IsHidden).OrderBy(q => q.MinKmw ?? 0).ThenBy(q => q.IsPredicate).AsAsyncEnumerable();

    /// <summary>
    /// The modifiers of a season in their order; the full list also has the inactive ones.
    /// </summary>
    public IAsyncEnumerable<Modifier> FetchModifiers(int year, bool fullList = false) =>
        Modifiers.Where(m => m.Year == year && (fullList || m.IsActive)).OrderBy(m => m.Ordering).AsAsyncEnumerable();

    /// <summary>
    /// Casting to int? makes MaxAsync give null for an empty table, hence 1 for the first member;
    /// numbers 1, 2, 5 give 6, and gaps are not refilled.
    /// </summary>
    public async Task<int> NextMgNr() =>
        (await Members.MaxAsync(m => (int?)m.MgNr) ?? 0) + 1;

    /// <summary>
    /// Counted separately in each year.
    /// </summary>
    public async Task<int> NextAvNr(int year) =>
        (await PaymentVariants.Where(v => v.Year == year).MaxAsync(v => (int?)v.AvNr) ?? 0) + 1;

    /// <summary>
    /// Counted separately in each year.
    /// </summary>
    public async Task<int> NextDId(int year) =>
        (await Deliveries.Where(d => d.Year == year).MaxAsync(d => (int?)d.DId) ?? 0) + 1;

    /// <summary>
    /// Counted separately within one delivery.
    /// </summary>
    public async Task<int> NextDPNr(int year, int did) =>
        (await DeliveryParts.Where(p => p.Year == year && p.DId == did).MaxAsync(p => (int?)p.DPNr) ?? 0) + 1;

    /// <summary>
    /// The running number of a delivery note, counted per day and branch.
    /// </summary>
    public async Task<int> NextLNr(DateOnly date, string zwstid)
    {
        // The same yyyy-MM-dd form as the stored DateString, so the comparison is plain string
        // equality.
        var dateString = date.ToString("yyyy-MM-dd");
        return (await Deliveries.Where(d => d.DateString == dateString && d.ZwstId == zwstid).MaxAsync(d => (int?)d.LNr) ?? 0) + 1;
    }

    /// <summary>
    /// Revisions are counted per FbNr.
    /// </summary>
    public async Task<int> NextRevNr(int fbnr) =>
        (await AreaCommitments.Where(c => c.FbNr == fbnr).MaxAsync(c => (int?)c.RevNr) ?? 0) + 1;

    /// <summary>
    /// Brings the modifiers of a part from oldModIds to newModIds: the ones no longer chosen are
    /// removed, the new ones added. Takes effect with the next SaveChanges.
    /// </summary>
    public async Task UpdateDeliveryPartModifiers(DeliveryPart part, IEnumerable<string> oldModIds, IEnumerable<string> newModIds)
    {
        // Old {A, B} and new {B, C} remove A, add C and leave B untouched; Except yields distinct
        // ids, so a repeated new id is added once.
        var removed = oldModIds.Except(newModIds).ToList();
        RemoveRange(await DeliveryPartModifiers
            .Where(m => m.Year == part.Year && m.DId == part.DId && m.DPNr == part.DPNr && removed.Contains(m.ModId))
            .ToListAsync());
        AddRange(newModIds.Except(oldModIds).Select(modId => new DeliveryPartModifier
        {
            Year = part.Year, DId = part.DId, DPNr = part.DPNr, ModId = modId,
        }));
    }

    /// <summary>
    /// The area commitments of each member in a season per bucket (variety and attribute):
    /// area, delivery obligation and delivery right. Computed once per context and year, so that
    /// documents made later through the same context read the same numbers.
    /// </summary>
    public async Task<Dictionary<int, Dictionary<string, AreaCmtBucket>>> GetMemberAreaCommitmentBuckets(int year)
    {
        // A cache hit returns the same dictionary instance that was stored.
        if (_memberAreaCmtBuckets.TryGetValue(year, out var buckets)) return buckets;
        var cnx = Database.GetDbConnection();
        // Opens the context's connection only when it is not open yet.
        if (cnx.State != System.Data.ConnectionState.Open) await Database.OpenConnectionAsync();
        using var cmd = cnx.CreateCommand();
        // Only this year's rows of the view, passed as a SQLite parameter.
        cmd.CommandText = "SELECT mgnr, bucket, area, min_kg, max_kg FROM v_area_commitment_bucket_strict WHERE year = $year";
        cmd.Parameters.Add(new SqliteParameter("$year", year));
        buckets = [];
        using (var reader = await cmd.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                var mgnr = reader.GetInt32(0);
                // The inner dictionary is created with a member's first row; a bucket repeated for
                // one member keeps its last row.
                if (!buckets.TryGetValue(mgnr, out var m)) buckets[mgnr] = m = [];
                // The columns area, min_kg and max_kg go to the bucket in that order.
                m[reader.GetString(1)] = new(reader.GetInt32(2), reader.GetInt32(3), reader.GetInt32(4));
            }
        }
        return _memberAreaCmtBuckets[year] = buckets;
    }

    /// <summary>
    /// A member without commitments gets a new empty dictionary, which is not cached.
    /// </summary>
    public async Task<Dictionary<string, AreaCmtBucket>> GetMemberAreaCommitmentBuckets(int year, int mgnr) =>
        (await GetMemberAreaCommitmentBuckets(year)).GetValueOrDefault(mgnr) ?? [];
}
