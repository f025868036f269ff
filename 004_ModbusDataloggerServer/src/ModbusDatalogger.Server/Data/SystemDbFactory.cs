using Microsoft.EntityFrameworkCore;

namespace ModbusDatalogger.Server.Data;

/// <summary>
/// Hands out system-database contexts where code asks for the <see cref="AppDbContext"/> shape
/// (the system context is an <see cref="AppDbContext"/> over the host database).
/// </summary>
public sealed class SystemDbFactory(IDbContextFactory<SystemDbContext> inner) : IDbContextFactory<AppDbContext>
{
    public AppDbContext CreateDbContext() => inner.CreateDbContext();

    public async Task<AppDbContext> CreateDbContextAsync(CancellationToken cancellationToken = default)
        => await inner.CreateDbContextAsync(cancellationToken);
}
