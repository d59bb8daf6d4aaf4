/*
 * Defines the first SQLite schema of the agent's database. Up creates five tables, each with a
 * single-column primary key, and Down drops the same five tables, undoing Up. No rows are seeded,
 * so every table starts empty. EF Core runs Up when this migration is applied and Down when it is
 * reverted.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Zenratec.Hdp.Timeback.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // EventType is the key, so the table holds at most one row per event type, each value
            // being a (int)BackupJobEvent as BackupEventType shows; the Autoincrement annotation
            // lets SQLite assign a key when none is given.
            migrationBuilder.CreateTable(
                name: "BackupEvent",
                columns: table => new
                {
                    EventType = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    JobId = table.Column<string>(type: "TEXT", nullable: true),
                    LastBackupTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BackupEvent", x => x.EventType);
                });

            // Keyed by Url, so saving a URL that is already present has to update its row rather
            // than insert a second one; ConnectionKey may be null.
            migrationBuilder.CreateTable(
                name: "HdpBusinesses",
                columns: table => new
                {
                    Url = table.Column<string>(type: "TEXT", nullable: false),
                    ConnectionKey = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HdpBusinesses", x => x.Url);
                });

            // Uuid keys each log entry; Time is stored as TEXT, since SQLite has no date type, and
            // Level is stored as an INTEGER.
            migrationBuilder.CreateTable(
                name: "HdpEventLog",
                columns: table => new
                {
                    Uuid = table.Column<string>(type: "TEXT", nullable: false),
                    Time = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: true),
                    Level = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    InventoryId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HdpEventLog", x => x.Uuid);
                });

            // One row per server URL; VerifySsl is a bool stored as INTEGER, 0 or 1, and either
            // token may be null.
            migrationBuilder.CreateTable(
                name: "HdpInfo",
                columns: table => new
                {
                    Url = table.Column<string>(type: "TEXT", nullable: false),
                    AccessToken = table.Column<string>(type: "TEXT", nullable: true),
                    RefreshToken = table.Column<string>(type: "TEXT", nullable: true),
                    VerifySsl = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HdpInfo", x => x.Url);
                });

            // HdpUuid is the key, and InventoryId may be null.
            migrationBuilder.CreateTable(
                name: "Registration",
                columns: table => new
                {
                    HdpUuid = table.Column<string>(type: "TEXT", nullable: false),
                    InventoryId = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Registration", x => x.HdpUuid);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops all five tables; no foreign keys link them, so the drop order does not matter.
            migrationBuilder.DropTable(
                name: "BackupEvent");

            migrationBuilder.DropTable(
                name: "HdpBusinesses");

            migrationBuilder.DropTable(
                name: "HdpEventLog");

            migrationBuilder.DropTable(
                name: "HdpInfo");

            migrationBuilder.DropTable(
                name: "Registration");
        }
    }
}
