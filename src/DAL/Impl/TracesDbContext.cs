using System.Text.Json;
using MeldeRo.Traces.Core;
using Microsoft.EntityFrameworkCore;
using StdUnit.Zero.Shared;

namespace MeldeRo.Traces.DAL.Impl;

public class TracesDbContext : DbContext
{
    public TracesDbContext(DbContextOptions<TracesDbContext> options) : base(options)
    {
    }

    public DbSet<BomRecipe> BomRecipes => Set<BomRecipe>();

    public DbSet<TraceInfo> TraceInfos => Set<TraceInfo>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // An item belongs to its recipe or trace: taken out of the list, it is deleted.
        modelBuilder.Entity<BomRecipe>().HasMany(r => r.Items).WithOne().IsRequired();
        modelBuilder.Entity<TraceInfo>().HasMany(t => t.BomItems).WithOne().IsRequired();
        modelBuilder.Entity<TraceInfo>().HasMany(t => t.ProcItems).WithOne().IsRequired();
        // A process value is any JSON value, stored as its text.
        modelBuilder.Entity<ProcItem>().Property(p => p.Value)
            .HasConversion(v => v.GetRawText(), s => JsonDocument.Parse(s, new JsonDocumentOptions()).RootElement);
    }
}

public static class PagingExtensions
{
    /// <summary>The page <paramref name="current"/> (counted from 1) of the query, with its total count.</summary>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(this IQueryable<T> query, int current, int pageSize)
        => new(await query.Skip((current - 1) * pageSize).Take(pageSize).ToListAsync(), await query.CountAsync(), current, pageSize);
}
