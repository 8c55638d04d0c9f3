/*
 * Maps the entities to EF Core tables. In OnModelCreating it adds what conventions alone would
 * not: unique indexes, composite and shared keys, explicit relationships, JSON-backed list columns
 * and seeded worker images. Services receive the context by injection and call SaveChanges
 * themselves.
 */
using System.Collections.Generic;
using System.Linq;
using Landedex.Entities;
using Landedex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Landedex.Services
{
    public class LandedexDbContext : DbContext
    {
        public LandedexDbContext(DbContextOptions<LandedexDbContext> options) : base(options)
        {
        }

        public DbSet<Account> Accounts { get; set; }
        public DbSet<User> Users { get; set; }
        public DbSet<AccountUser> AccountUsers { get; set; }
        public DbSet<Role> Roles { get; set; }
        public DbSet<Invitation> Invitations { get; set; }
        public DbSet<NuGetFeed> NuGetFeeds { get; set; }
        public DbSet<Project> Projects { get; set; }
        public DbSet<Build> Builds { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<BuildJob> BuildJobs { get; set; }
        public DbSet<Artifact> Artifacts { get; set; }
        public DbSet<DeploymentEnvironment> DeploymentEnvironments { get; set; }
        public DbSet<Deployment> Deployments { get; set; }
        public DbSet<BuildWorkerImage> BuildWorkerImages { get; set; }
        public DbSet<BuildCloud> BuildClouds { get; set; }
        public DbSet<AccountAuthorization> AccountAuthorizations { get; set; }
        public DbSet<StashAuthorizationSettings> StashAuthorizationSettings { get; set; }
        public DbSet<GitHubTeam> GitHubTeams { get; set; }
        public DbSet<EventLogRecord> EventLogRecords { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // A second account with the same Name, or a user with the same Email on the next line,
            // fails at SaveChanges with a database error.
            modelBuilder.Entity<Account>().HasIndex(a => a.Name).IsUnique();
            modelBuilder.Entity<User>().HasIndex(u => u.Email).IsUnique();
            // AccountId and UserId together form the key, so a user has at most one membership per
            // account.
            modelBuilder.Entity<AccountUser>().HasKey(au => new { au.AccountId, au.UserId });
            modelBuilder.Entity<AccountUser>().HasOne(au => au.Account).WithMany(a => a.Users).HasForeignKey(au => au.AccountId);
            modelBuilder.Entity<AccountUser>().HasOne(au => au.User).WithMany(u => u.Accounts).HasForeignKey(au => au.UserId);
            modelBuilder.Entity<Role>().HasOne(r => r.Account).WithMany(a => a.Roles).HasForeignKey(r => r.AccountId);
            modelBuilder.Entity<Invitation>().HasIndex(i => i.Token).IsUnique();
            modelBuilder.Entity<NuGetFeed>().HasIndex(f => f.FeedId).IsUnique();

            // Slugs are unique only within an account; ProjectService.AddProject appends -2, -3
            // and so on to keep to this rule.
            modelBuilder.Entity<Project>().HasIndex(p => new { p.AccountId, p.Slug }).IsUnique();
            modelBuilder.Entity<Project>().HasMany(p => p.Builds).WithOne(b => b.Project).HasForeignKey(b => b.ProjectId);
            // CurrentBuild is a second, one-way link from a project to one of its own builds.
            // SetNull clears it when that build is deleted, and ProjectService.DeleteProject
            // clears it itself before removing the project.
            modelBuilder.Entity<Project>().HasOne(p => p.CurrentBuild).WithMany().HasForeignKey(p => p.CurrentBuildId).OnDelete(DeleteBehavior.SetNull);
            Json(modelBuilder.Entity<Project>().Property(p => p.AccessRights));

            Json(modelBuilder.Entity<Build>().Property(b => b.EnvironmentVariables));
            // JobId is both the primary key and the foreign key to Job, so every Job has at most
            // one BuildJob.
            modelBuilder.Entity<BuildJob>().HasKey(j => j.JobId);
            modelBuilder.Entity<BuildJob>().HasOne(j => j.Job).WithOne().HasForeignKey<BuildJob>(j => j.JobId);
            modelBuilder.Entity<BuildJob>().HasOne(j => j.Build).WithMany(b => b.Jobs).HasForeignKey(j => j.BuildId);
            modelBuilder.Entity<Artifact>().HasOne(a => a.BuildJob).WithMany(j => j.Artifacts).HasForeignKey(a => a.JobId);

            Json(modelBuilder.Entity<DeploymentEnvironment>().Property(e => e.AccessRights));
            modelBuilder.Entity<StashAuthorizationSettings>().HasKey(s => s.AccountId);
            modelBuilder.Entity<EventLogRecord>().HasIndex(r => new { r.Source, r.SourceId, r.RowKey });

            // Seed rows carry fixed keys, so editing them changes the model and needs a migration.
            modelBuilder.Entity<BuildWorkerImage>().HasData(
                new BuildWorkerImage { BuildWorkerImageId = 1, Name = "Ubuntu2404", IsDefault = true },
                new BuildWorkerImage { BuildWorkerImageId = 2, Name = "Visual Studio 2022" });
        }

        // Keeps a list or dictionary as a JSON column.
        private static void Json<T>(PropertyBuilder<T> property) where T : class, new()
        {
            // A stored value that deserializes to null comes back as a new T. The comparer
            // compares and hashes by the serialized JSON and takes snapshots by a JSON round trip,
            // so adding to or editing a list in place counts as a change even though the reference
            // stays the same.
            property.HasConversion(
                v => JsonUtility.Serialize(v, false),
                v => JsonUtility.Deserialize<T>(v) ?? new T(),
                new ValueComparer<T>((a, b) => JsonUtility.Serialize(a, false) == JsonUtility.Serialize(b, false),
                    v => JsonUtility.Serialize(v, false).GetHashCode(),
                    v => JsonUtility.Deserialize<T>(JsonUtility.Serialize(v, false))));
        }
    }
}
