/*
 * Defines the Entity Framework Core model for the server: one context that holds both the ASP.NET
 * Core Identity tables for ApplicationUser and the application's own entities. Each entity is
 * exposed as a DbSet. OnModelCreating first applies Identity's mapping, then gives every entity an
 * explicit table name and adds indexes, unique constraints, enum-to-string columns and
 * case-insensitive collations on names. It also sets up cascading Device relations and seeds a
 * single default StoragePolicy row with Id 1, 365 days retention and a 1024 MB size limit.
 */
using ModbusDatalogger.Server.Models.Entities;
using ModbusDatalogger.Contracts;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace ModbusDatalogger.Server.Data;

public class AppDbContext : IdentityDbContext<ApplicationUser>
{
    /// <summary>
    /// Constructor used when the context is resolved through dependency injection with options
    /// built for AppDbContext itself.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// A DbContextOptions&lt;Derived&gt; is not a DbContextOptions&lt;AppDbContext&gt;, so a
    /// subclass needs this non-generic overload to pass its own options to the base chain.
    /// </summary>
    protected AppDbContext(DbContextOptions options) : base(options) { }

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so it needs no setter or
    /// initializer and is never null. The same entity types are configured in OnModelCreating.
    /// </summary>
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<TagGroup> TagGroups => Set<TagGroup>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<TagTombstone> TagTombstones => Set<TagTombstone>();
    public DbSet<AuditLogEntry> AuditLogEntries => Set<AuditLogEntry>();
    public DbSet<DiagnosticLogEntry> DiagnosticLogEntries => Set<DiagnosticLogEntry>();
    public DbSet<StoragePolicy> StoragePolicies => Set<StoragePolicy>();
    public DbSet<LicenseState> LicenseStates => Set<LicenseState>();
    public DbSet<HmiScreen> HmiScreens => Set<HmiScreen>();
    public DbSet<AlarmRule> AlarmRules => Set<AlarmRule>();
    public DbSet<AlarmEvent> AlarmEvents => Set<AlarmEvent>();
    public DbSet<ReportSettings> ReportSettings => Set<ReportSettings>();
    public DbSet<NotificationSettings> NotificationSettings => Set<NotificationSettings>();
    public DbSet<ReportSchedule> ReportSchedules => Set<ReportSchedule>();
    public DbSet<MqttSettings> MqttSettings => Set<MqttSettings>();
    public DbSet<OeeSettings> OeeSettings => Set<OeeSettings>();
    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<SecuritySettings> SecuritySettings => Set<SecuritySettings>();
    public DbSet<IdentitySettings> IdentitySettings => Set<IdentitySettings>();
    public DbSet<NotifyContact> NotifyContacts => Set<NotifyContact>();
    public DbSet<OnCallShift> OnCallShifts => Set<OnCallShift>();
    public DbSet<EscalationPolicy> EscalationPolicies => Set<EscalationPolicy>();
    public DbSet<AlarmIncident> AlarmIncidents => Set<AlarmIncident>();
    public DbSet<NotificationLogEntry> NotificationLog => Set<NotificationLogEntry>();
    public DbSet<InternalTagState> InternalTagStates => Set<InternalTagState>();
    public DbSet<DeviceTemplateRecord> DeviceTemplates => Set<DeviceTemplateRecord>();
    public DbSet<InteropSettings> InteropSettings => Set<InteropSettings>();
    public DbSet<DataForwarder> DataForwarders => Set<DataForwarder>();
    public DbSet<TrendView> TrendViews => Set<TrendView>();
    public DbSet<TrendAnnotation> TrendAnnotations => Set<TrendAnnotation>();
    public DbSet<ReportPreset> ReportPresets => Set<ReportPreset>();
    public DbSet<ShiftLog> ShiftLogs => Set<ShiftLog>();
    public DbSet<ShiftLogEntry> ShiftLogEntries => Set<ShiftLogEntry>();
    public DbSet<LogbookSettings> LogbookSettings => Set<LogbookSettings>();
    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<RecipeVersion> RecipeVersions => Set<RecipeVersion>();
    public DbSet<RecipeDownload> RecipeDownloads => Set<RecipeDownload>();
    public DbSet<Scene3d> Scenes3d => Set<Scene3d>();
    public DbSet<WebPushConfig> WebPushConfigs => Set<WebPushConfig>();
    public DbSet<PushSubscriptionEntity> PushSubscriptions => Set<PushSubscriptionEntity>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<CalendarException> CalendarExceptions => Set<CalendarException>();
    public DbSet<DowntimeReason> DowntimeReasons => Set<DowntimeReason>();
    public DbSet<DowntimeCoding> DowntimeCodings => Set<DowntimeCoding>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<CriticalParameter> CriticalParameters => Set<CriticalParameter>();
    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<BatchMaterial> BatchMaterials => Set<BatchMaterial>();
    public DbSet<ElectronicSignature> ElectronicSignatures => Set<ElectronicSignature>();
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<DocumentRevision> DocumentRevisions => Set<DocumentRevision>();
    public DbSet<Script> Scripts => Set<Script>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Must run before the custom mapping. Identity configures its tables here, including the
        // default AspNetUsers table name. Calling it afterwards would overwrite the
        // ToTable("Users") mapping for ApplicationUser further down.
        base.OnModelCreating(builder);

        builder.Entity<Device>(e =>
        {
            e.ToTable("Devices");
            // The collation is declared on the column, so the unique index on Name compares device
            // names under NOCASE rather than as raw binary strings.
            e.Property(x => x.Name).UseCollation("NOCASE");
            // The enum is stored by member name, not by number. Renaming a member breaks rows
            // already written with the old name, and any member name must fit in 20 characters.
            e.Property(x => x.Protocol).HasConversion<string>().HasMaxLength(20);
            e.HasIndex(x => x.Name).IsUnique();
            // Deleting a Device removes all its Tags and TagGroups in the same operation. Callers
            // do not delete them first.
            e.HasMany(x => x.Tags).WithOne(x => x.Device).HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Groups).WithOne(x => x.Device).HasForeignKey(x => x.DeviceId).OnDelete(DeleteBehavior.Cascade);
        });

        builder.Entity<TagGroup>(e =>
        {
            e.ToTable("TagGroups");
            e.Property(x => x.Name).UseCollation("NOCASE");
            // The composite index serves lookups of the groups under one parent within a device.
            // Its leading DeviceId column also serves filters on the device alone.
            e.HasIndex(x => new { x.DeviceId, x.ParentId });
        });

        builder.Entity<Tag>(e =>
        {
            e.ToTable("Tags");
            e.Property(x => x.Name).UseCollation("NOCASE");
            // All seven enum properties are stored as strings, each with its own length cap. Every
            // member name must fit the cap for its column.
            e.Property(x => x.RegisterType).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.DataType).HasConversion<string>().HasMaxLength(20);
            // ByteOrder has the tightest cap: each of its member names must be at most 4
            // characters long.
            e.Property(x => x.ByteOrder).HasConversion<string>().HasMaxLength(4);
            e.Property(x => x.ScalingType).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Access).HasConversion<string>().HasMaxLength(10);
            e.Property(x => x.LogMode).HasConversion<string>().HasMaxLength(10);
            e.Property(x => x.LogDeadbandMode).HasConversion<string>().HasMaxLength(10);
            // Tag names are unique across the whole table, not per device. Two devices cannot both
            // own a tag with the same name, even in different case, because Name uses NOCASE.
            e.HasIndex(x => x.Name).IsUnique();
            // Supports listing the tags of a device, or of one group within a device, without a
            // full table scan.
            e.HasIndex(x => new { x.DeviceId, x.GroupId });
        });

        builder.Entity<TagTombstone>(e =>
        {
            e.ToTable("TagTombstones");
            // Id is a previously-used tag Id; the database must never generate it.
            e.Property(x => x.Id).ValueGeneratedNever();
        });

        builder.Entity<AuditLogEntry>(e =>
        {
            e.ToTable("AuditLogEntries");
            e.HasIndex(x => x.Timestamp);
            e.HasIndex(x => x.UserId);
            e.HasIndex(x => x.Category);
            // The composite index serves queries that filter on a time range and a category
            // together. The single-column indexes serve filters on one field alone.
            e.HasIndex(x => new { x.Timestamp, x.Category });
        });

        builder.Entity<DiagnosticLogEntry>(e =>
        {
            e.ToTable("DiagnosticLogEntries");
            e.HasIndex(x => x.Timestamp);
            e.HasIndex(x => x.Level);
            e.HasIndex(x => x.Source);
            // As with the audit log, the Timestamp-plus-Level index supports time-window queries
            // narrowed by severity.
            e.HasIndex(x => new { x.Timestamp, x.Level });
        });

        builder.Entity<StoragePolicy>(e =>
        {
            // Entities that only get a table name rely on EF Core conventions for their key and
            // columns.
            e.ToTable("StoragePolicies");
        });

        builder.Entity<LicenseState>(e =>
        {
            // The table is named LicenseState in the singular, unlike the LicenseStates DbSet
            // property. Raw SQL must use this table name.
            e.ToTable("LicenseState");
        });

        builder.Entity<HmiScreen>(e =>
        {
            e.ToTable("HmiScreens");
            e.HasIndex(x => x.IsHome);
        });

        builder.Entity<AlarmRule>(e =>
        {
            e.ToTable("AlarmRules");
            // Alarm rules are indexed both by the Tag column and by TagId, so lookups work by
            // either field.
            e.HasIndex(x => x.Tag);
            e.HasIndex(x => x.TagId);
            e.HasIndex(x => x.Enabled);
        });

        builder.Entity<AlarmEvent>(e =>
        {
            e.ToTable("AlarmEvents");
            e.HasIndex(x => x.Timestamp);
            e.HasIndex(x => x.RuleId);
            // Supports listing events in a time window ordered or filtered by priority.
            e.HasIndex(x => new { x.Timestamp, x.Priority });
        });

        builder.Entity<ReportSettings>(e =>
        {
            e.ToTable("ReportSettings");
        });

        builder.Entity<NotificationSettings>(e =>
        {
            e.ToTable("NotificationSettings");
        });

        builder.Entity<ReportSchedule>(e =>
        {
            e.ToTable("ReportSchedules");
            e.HasIndex(x => x.Enabled);
        });

        builder.Entity<MqttSettings>(e =>
        {
            e.ToTable("MqttSettings");
        });

        builder.Entity<OeeSettings>(e =>
        {
            e.ToTable("OeeSettings");
        });

        builder.Entity<ApiKey>(e =>
        {
            e.ToTable("ApiKeys");
            // Unique on KeyHash, so an API key is found by its hash. Inserting a second key with
            // the same hash fails at save time.
            e.HasIndex(x => x.KeyHash).IsUnique();
        });

        builder.Entity<IdentitySettings>(e =>
        {
            e.ToTable("IdentitySettings");
        });

        builder.Entity<NotifyContact>(e =>
        {
            e.ToTable("NotifyContacts");
        });

        builder.Entity<OnCallShift>(e =>
        {
            e.ToTable("OnCallShifts");
        });

        builder.Entity<EscalationPolicy>(e =>
        {
            e.ToTable("EscalationPolicies");
        });

        builder.Entity<AlarmIncident>(e =>
        {
            e.ToTable("AlarmIncidents");
            // Indexing ClosedAtUtc helps queries that split open incidents from closed ones.
            // RaisedAtUtc supports time-window listings.
            e.HasIndex(x => x.ClosedAtUtc);
            e.HasIndex(x => x.RaisedAtUtc);
        });

        builder.Entity<DeviceTemplateRecord>(e =>
        {
            e.ToTable("DeviceTemplates");
        });

        builder.Entity<InteropSettings>(e =>
        {
            e.ToTable("InteropSettings");
        });

        builder.Entity<DataForwarder>(e =>
        {
            e.ToTable("DataForwarders");
        });

        builder.Entity<TrendView>(e =>
        {
            e.ToTable("TrendViews");
            // Trend views are looked up per owner, so each user's saved views can be fetched
            // through this index.
            e.HasIndex(x => x.OwnerUserId);
        });

        builder.Entity<TrendAnnotation>(e =>
        {
            e.ToTable("TrendAnnotations");
            e.HasIndex(x => x.AtUtc);
        });

        builder.Entity<ReportPreset>(e =>
        {
            e.ToTable("ReportPresets");
            e.HasIndex(x => x.OwnerUserId);
        });

        builder.Entity<ShiftLog>(e =>
        {
            e.ToTable("ShiftLogs");
            e.HasIndex(x => x.StartUtc);
        });

        builder.Entity<ShiftLogEntry>(e =>
        {
            e.ToTable("ShiftLogEntries");
            // Supports loading all entries of one shift log by its ShiftLogId.
            e.HasIndex(x => x.ShiftLogId);
        });

        builder.Entity<LogbookSettings>(e =>
        {
            e.ToTable("LogbookSettings");
        });

        builder.Entity<Recipe>(e =>
        {
            e.ToTable("Recipes");
        });

        builder.Entity<RecipeVersion>(e =>
        {
            e.ToTable("RecipeVersions");
            // A version number can appear only once per recipe. For example, saving a second
            // version 3 for recipe 7 throws a database update exception, so callers must choose
            // the next unused number.
            e.HasIndex(x => new { x.RecipeId, x.Version }).IsUnique();
        });

        builder.Entity<RecipeDownload>(e =>
        {
            e.ToTable("RecipeDownloads");
            // Supports listing recipe downloads by start time.
            e.HasIndex(x => x.StartedAt);
        });

        builder.Entity<InternalTagState>(e =>
        {
            e.ToTable("InternalTagStates");
            // Keyed by TagId, which is assigned by the application, not generated by the database.
            e.Property(x => x.TagId).ValueGeneratedNever();
        });

        builder.Entity<NotificationLogEntry>(e =>
        {
            e.ToTable("NotificationLog");
            // The table keeps the singular name NotificationLog, matching the DbSet property
            // rather than the entity type name.
            e.HasIndex(x => x.TimestampUtc);
        });

        builder.Entity<SecuritySettings>(e =>
        {
            e.ToTable("SecuritySettings");
        });

        builder.Entity<WebPushConfig>(e =>
        {
            e.ToTable("WebPushConfigs");
        });

        builder.Entity<PushSubscriptionEntity>(e =>
        {
            e.ToTable("PushSubscriptions");
            // One row per push endpoint. Re-subscribing a browser with an endpoint already stored
            // must update the existing row, because inserting it again breaks this unique index.
            e.HasIndex(x => x.Endpoint).IsUnique();
        });

        builder.Entity<Shift>(e =>
        {
            e.ToTable("Shifts");
        });

        builder.Entity<CalendarException>(e =>
        {
            e.ToTable("CalendarExceptions");
            e.HasIndex(x => x.StartUtc);
        });

        builder.Entity<DowntimeReason>(e =>
        {
            e.ToTable("DowntimeReasons");
            // Downtime reason codes are unique, so a coding can refer to a reason by its code
            // without ambiguity.
            e.HasIndex(x => x.Code).IsUnique();
        });

        builder.Entity<DowntimeCoding>(e =>
        {
            e.ToTable("DowntimeCodings");
            e.HasIndex(x => x.StartUtc);
        });

        builder.Entity<Product>(e =>
        {
            e.ToTable("Products");
            // Product codes are unique in the table. A duplicate code is rejected when changes are
            // saved.
            e.HasIndex(x => x.Code).IsUnique();
        });

        builder.Entity<CriticalParameter>(e =>
        {
            e.ToTable("CriticalParameters");
        });

        builder.Entity<Batch>(e =>
        {
            e.ToTable("Batches");
            // Batch numbers are unique. BatchNumber, StartUtc and Status each have their own index
            // for lookups by number, time range or state.
            e.HasIndex(x => x.BatchNumber).IsUnique();
            e.HasIndex(x => x.StartUtc);
            e.HasIndex(x => x.Status);
        });

        builder.Entity<BatchMaterial>(e =>
        {
            e.ToTable("BatchMaterials");
            e.HasIndex(x => x.BatchId);
            // Supports tracing which batches consumed material from a given supplier lot.
            e.HasIndex(x => x.SupplierLot);
        });

        builder.Entity<ElectronicSignature>(e =>
        {
            e.ToTable("ElectronicSignatures");
            // Signatures point at any record through a type and id pair rather than a foreign key.
            // The index finds all signatures for one record.
            e.HasIndex(x => new { x.RecordType, x.RecordId });
        });

        builder.Entity<Asset>(e =>
        {
            e.ToTable("Assets");
            e.HasIndex(x => x.Kind);
        });

        builder.Entity<DocumentRevision>(e =>
        {
            e.ToTable("DocumentRevisions");
            // Revisions are also attached through a type and id pair. This index lists the
            // revision history of one document.
            e.HasIndex(x => new { x.DocType, x.DocId });
        });

        builder.Entity<Script>(e =>
        {
            e.ToTable("Scripts");
            // Script names follow the same rule as device names: unique and compared under NOCASE.
            e.Property(x => x.Name).UseCollation("NOCASE");
            e.HasIndex(x => x.Name).IsUnique();
        });

        builder.Entity<ApplicationUser>(e =>
        {
            // Renames Identity's user table. This works only because base.OnModelCreating already
            // ran.
            e.ToTable("Users");
        });

        // Seed data
        builder.Entity<StoragePolicy>().HasData(new StoragePolicy
        {
            Id = 1,
            RetentionDays = 365,
            MaxDatabaseSizeMb = 1024,
            AutoRotateEnabled = true,
            CreatedAt = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc),
            UpdatedAt = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc)
        });
    }
}
