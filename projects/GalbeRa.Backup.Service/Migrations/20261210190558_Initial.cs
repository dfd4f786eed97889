using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace GalbeRa.Backup.Service.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The reference columns in these tables (job_runs.JobId, jobs.TargetId,
            // targets.SecretId) carry no foreign key constraint. Deleting a job, target or secret
            // therefore leaves the rows that point to it in place, and the tables can be created
            // or dropped in any order.
            migrationBuilder.CreateTable(
                name: "encryption_keys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", maxLength: 95, nullable: false),
                    CreatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    CreatedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    ProtectedKeyFile = table.Column<string>(type: "TEXT", nullable: false),
                    ProtectedMaterial = table.Column<string>(type: "TEXT", nullable: false),
                    HasMasterKey = table.Column<bool>(type: "INTEGER", nullable: false),
                    ExportedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Only the Id is the key here. Name is made unique by a separate index further
                    // down.
                    table.PrimaryKey("PK_encryption_keys", x => x.Id);
                });

            // JobId is a plain column, so runs of a job that no longer exists stay valid rows.
            migrationBuilder.CreateTable(
                name: "job_runs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    JobId = table.Column<Guid>(type: "TEXT", nullable: false),
                    StartedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    EndedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: true),
                    State = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    BytesRead = table.Column<long>(type: "INTEGER", nullable: false),
                    BytesUploaded = table.Column<long>(type: "INTEGER", nullable: false),
                    Snapshot = table.Column<string>(type: "TEXT", maxLength: 512, nullable: true),
                    StartedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    Message = table.Column<string>(type: "TEXT", maxLength: 4000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_job_runs", x => x.Id);
                });

            // Sources, Exclusions, Retention and Options are TEXT without a length limit, unlike
            // the other text columns of this table.
            migrationBuilder.CreateTable(
                name: "jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    SourceKind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    BackupId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Sources = table.Column<string>(type: "TEXT", nullable: false),
                    Exclusions = table.Column<string>(type: "TEXT", nullable: false),
                    TargetId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Schedule = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Retention = table.Column<string>(type: "TEXT", nullable: false),
                    Options = table.Column<string>(type: "TEXT", nullable: false),
                    IsEnabled = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_jobs", x => x.Id);
                });

            // Purpose is unique (see IX_secrets_Purpose), so there is at most one row per purpose.
            // A second insert with the same purpose fails instead of adding a row.
            migrationBuilder.CreateTable(
                name: "secrets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTimeOffset>(type: "TEXT", nullable: false),
                    Purpose = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_secrets", x => x.Id);
                });

            // SecretId and TokenName are nullable: a target can exist without either one.
            migrationBuilder.CreateTable(
                name: "targets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Host = table.Column<string>(type: "TEXT", maxLength: 253, nullable: false),
                    Port = table.Column<int>(type: "INTEGER", nullable: false),
                    Datastore = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Namespace = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    UserId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", maxLength: 95, nullable: false),
                    AuthMethod = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    SecretId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TokenName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_targets", x => x.Id);
                });

            // Every unique index on Name makes inserting a second row with the same name fail with
            // a constraint violation rather than succeed.
            migrationBuilder.CreateIndex(
                name: "IX_encryption_keys_Name",
                table: "encryption_keys",
                column: "Name",
                unique: true);

            // This index is not unique, so one job may have several runs with the same start time.
            // The order JobId then StartedUtc serves lookups of one job's runs by start time.
            migrationBuilder.CreateIndex(
                name: "IX_job_runs_JobId_StartedUtc",
                table: "job_runs",
                columns: new[] { "JobId", "StartedUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_jobs_Name",
                table: "jobs",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_secrets_Purpose",
                table: "secrets",
                column: "Purpose",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_targets_Name",
                table: "targets",
                column: "Name",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so no DropIndex call is needed. With no
            // foreign keys, the drop order does not matter.
            migrationBuilder.DropTable(
                name: "encryption_keys");

            migrationBuilder.DropTable(
                name: "job_runs");

            migrationBuilder.DropTable(
                name: "jobs");

            migrationBuilder.DropTable(
                name: "secrets");

            migrationBuilder.DropTable(
                name: "targets");
        }
    }
}
