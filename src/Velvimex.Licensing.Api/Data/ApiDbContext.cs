/*
 * Maps the licensing entities onto PostgreSQL through Entity Framework Core. Every string becomes
 * a citext column, which needs the citext extension declared in OnModelCreating, so the two
 * settings must stay together. Components nest through ComponentId, and all feature kinds share
 * one table, told apart by Type. Contacts are owned by their organization, and product texts are
 * JSON collections. The keyless GetComponentsResult has no table, so it can only be read from SQL
 * queries.
 */
using Microsoft.EntityFrameworkCore;
using Velvimex.Licensing.Api.Data.StoredProcedureResults;
using Velvimex.Licensing.Api.Models.Entities;
using Velvimex.Licensing.Api.Models.Entities.FeatureEntity;

namespace Velvimex.Licensing.Api.Data;

public class ApiDbContext(DbContextOptions<ApiDbContext> options) : DbContext(options)
{
    public DbSet<Component> Components { get; set; }
    public DbSet<Feature> Features { get; set; }
    public DbSet<License> Licenses { get; set; }
    public DbSet<Organization> Organizations { get; set; }
    public DbSet<Product> Products { get; set; }
    public DbSet<Settings> Settings { get; set; }

    // Strings compare without regard to case, as under SQL Server's default collation.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<string>().HaveColumnType("citext");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasPostgresExtension("citext");
        // Modules and features both point at their parent through ComponentId, with no navigation
        // back to it; a component whose ComponentId is null has no parent.
        modelBuilder.Entity<Component>().HasMany(c => c.Components).WithOne().HasForeignKey(c => c.ComponentId);
        modelBuilder.Entity<Component>().HasMany(c => c.Features).WithOne().HasForeignKey(f => f.ComponentId);
        modelBuilder.Entity<Feature>().HasDiscriminator(f => f.Type)
            .HasValue<Feature>(FeatureType.Feature)
            .HasValue<VersionFeature>(FeatureType.Version)
            .HasValue<IntegerFeature>(FeatureType.Integer)
            .HasValue<FloatFeature>(FeatureType.Float)
            .HasValue<StringFeature>(FeatureType.String)
            .HasValue<DateTimeFeature>(FeatureType.DateTime);
        modelBuilder.Entity<Organization>().OwnsOne(o => o.Contacts, contacts =>
            contacts.OwnsMany(c => c.ContactList, contact =>
            {
                // An explicit Id key replaces the shadow key that EF would otherwise give each
                // entry of an owned collection.
                contact.HasKey(c => c.Id);
                contact.OwnsMany(c => c.SocialMedias).HasKey(s => s.Id);
            }))
            .Navigation(o => o.Contacts).IsRequired();
        modelBuilder.Entity<Product>().ComplexCollection(p => p.Names, names => names.ToJson());
        modelBuilder.Entity<Product>().ComplexCollection(p => p.Descriptions, descriptions => descriptions.ToJson());
        modelBuilder.Entity<GetComponentsResult>().HasNoKey().ToView(null);
    }
}
