/*
 * Defines a migration report of notes and an upgrade flag, and an AppDbContext subclass built from
 * its own typed options.
 */
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Licensing;

namespace ModbusDatalogger.Server.Data;

public sealed class MigrationReport
{
    public List<string> Notes { get; } = new();
    public bool Upgraded { get; set; }
}

public sealed class SystemDbContext : AppDbContext
{
    public SystemDbContext(DbContextOptions<SystemDbContext> options)
        : base(options)
    {
    }
}
