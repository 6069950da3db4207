/*
 * Creates the whole schema with raw SQL in one step and drops it again in reverse dependency
 * order. Table and column names must match the Model classes and their properties, so a renamed
 * property needs the same change here. Decimal and DateTime values are kept in TEXT columns.
 * Non-nullable ints are NOT NULL and nullable ones allow NULL.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Entity;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite;
using Model;

#nullable disable

namespace Entity.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(DataContext))]
    [Migration("20230702115330_model1")]
    public partial class model1 : Migration
 {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A REFERENCES clause without a column points at the target's primary key. Only two
            // references cascade: deleting a store removes its positions, and deleting a printer
            // group removes its JobFile rows. The other references have no delete action.
            // PrintJobLogs.PrinterId, PrintJobLogs.FilamentSpoolId and JobFile.FileGroupId carry
            // no REFERENCES at all, so those rows are not tied to the referenced rows.
            // AUTOINCREMENT stops SQLite from reusing the ids of deleted rows.
            migrationBuilder.Sql(@"
CREATE TABLE Cams (CamId INTEGER PRIMARY KEY AUTOINCREMENT, Path TEXT);
CREATE TABLE Power (PowerId INTEGER PRIMARY KEY AUTOINCREMENT, Ip TEXT);
CREATE TABLE FilamentType (FilamentTypeId INTEGER PRIMARY KEY AUTOINCREMENT, Color TEXT, Manufacturer TEXT, Description TEXT, Cost TEXT);
CREATE TABLE FilamentStores (FilamentStoreId INTEGER PRIMARY KEY AUTOINCREMENT, Description TEXT);
CREATE TABLE FilamentStorePositions (FilamentStorePositionId INTEGER PRIMARY KEY AUTOINCREMENT,
    FilamentStoreId INTEGER NOT NULL REFERENCES FilamentStores ON DELETE CASCADE, Position INTEGER NOT NULL);
CREATE TABLE FilamentSpools (FilamentSpoolId INTEGER PRIMARY KEY AUTOINCREMENT, Nfc TEXT, Identifier TEXT,
    WeightNew INTEGER NOT NULL, LengthTotal INTEGER NOT NULL, Weight INTEGER, WeightOffset INTEGER,
    FilamentTypeId INTEGER REFERENCES FilamentType, FilamentStorePositionId INTEGER REFERENCES FilamentStorePositions);
CREATE TABLE FilamentScales (FilamentScaleId INTEGER PRIMARY KEY AUTOINCREMENT, Description TEXT,
    FilamentSpoolId INTEGER REFERENCES FilamentSpools);
CREATE TABLE Printers (PrinterId INTEGER PRIMARY KEY AUTOINCREMENT, Ip TEXT, CamId INTEGER REFERENCES Cams,
    PowerId INTEGER REFERENCES Power, FilamentScaleId INTEGER REFERENCES FilamentScales,
    PowerAutoOff INTEGER NOT NULL, PowerAutoOffTemp INTEGER NOT NULL);
CREATE TABLE PrintJobLogs (PrintJobLogId INTEGER PRIMARY KEY AUTOINCREMENT, PrinterId INTEGER NOT NULL,
    TimeStart TEXT, TimeEnd TEXT, Created TEXT NOT NULL, IsFinished INTEGER NOT NULL, FilamentStart TEXT,
    FilamentEnd TEXT, PowerStart TEXT, PowerEnd TEXT, CostFilament TEXT, CostPower TEXT, FilamentSpoolId INTEGER);
CREATE TABLE FileGroups (FileGroupId INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT, Focus INTEGER NOT NULL);
CREATE TABLE PrinterGroups (PrinterGroupId INTEGER PRIMARY KEY AUTOINCREMENT);
CREATE TABLE JobFile (JobFileId INTEGER PRIMARY KEY AUTOINCREMENT, FileGroupId INTEGER NOT NULL,
    PrinterGroupId INTEGER NOT NULL REFERENCES PrinterGroups ON DELETE CASCADE);
CREATE TABLE Settings (SettingId INTEGER PRIMARY KEY AUTOINCREMENT, Type INTEGER NOT NULL, Value TEXT);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each table is dropped before any table it references, so no table is dropped while
            // another still points at it.
            migrationBuilder.Sql(@"
DROP TABLE Settings; DROP TABLE JobFile; DROP TABLE PrinterGroups; DROP TABLE FileGroups; DROP TABLE PrintJobLogs;
DROP TABLE Printers; DROP TABLE FilamentScales; DROP TABLE FilamentSpools; DROP TABLE FilamentStorePositions;
DROP TABLE FilamentStores; DROP TABLE FilamentType; DROP TABLE Power; DROP TABLE Cams;");
        }
    }
}
