/*
 * Creates, in SQLite, the seven tables that match ElravikDbContext's entities, and drops them
 * again on rollback. Up builds each table with its columns and a primary key on Id, and Down
 * removes the same seven tables. No foreign keys or indexes are declared, so the tables are
 * independent of each other and the order of creation or dropping does not matter.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Elravik.Data.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Categories.Id has no Autoincrement annotation, which matches ValueGeneratedNever in
            // the context, so rows must be inserted with an explicit Id. ParentId and Name allow
            // NULL because their properties are nullable; QuestionCount does not.
            migrationBuilder.CreateTable(
                name: "Categories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    ParentId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    QuestionCount = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Declaring an INTEGER column as the sole primary key makes it an alias of
                    // SQLite's rowid.
                    table.PrimaryKey("PK_Categories", x => x.Id);
                });

            // Classrooms also takes its Id from the caller. SchoolId is a required INTEGER with no
            // foreign key to any school table.
            migrationBuilder.CreateTable(
                name: "Classrooms",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolId = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Classrooms", x => x.Id);
                });

            // JoystickLogs gets an AUTOINCREMENT key, so SQLite assigns the Id on insert and never
            // reuses an id freed by a deletion.
            migrationBuilder.CreateTable(
                name: "JoystickLogs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    PressDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    AliciNo = table.Column<int>(type: "INTEGER", nullable: false),
                    KumandaNo = table.Column<int>(type: "INTEGER", nullable: false),
                    BasilanTus = table.Column<string>(type: "TEXT", nullable: true),
                    BataryaDurumu = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_JoystickLogs", x => x.Id);
                });

            // Joysticks.Id comes from the caller. StudentId is nullable, so a joystick can exist
            // unassigned, and no constraint links it to Students.
            migrationBuilder.CreateTable(
                name: "Joysticks",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolId = table.Column<int>(type: "INTEGER", nullable: false),
                    SerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Joysticks", x => x.Id);
                });

            // QuestionAnswers uses an AUTOINCREMENT key. QuizId, a Guid, and LocalAnswerTime, a
            // DateTime, are stored as TEXT, which is how the SQLite provider maps those types.
            // IsTransferred is a bool stored as INTEGER 0 or 1.
            migrationBuilder.CreateTable(
                name: "QuestionAnswers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    QuizId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TestId = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassroomId = table.Column<int>(type: "INTEGER", nullable: false),
                    StudentId = table.Column<int>(type: "INTEGER", nullable: false),
                    QuestionId = table.Column<int>(type: "INTEGER", nullable: false),
                    Answer = table.Column<string>(type: "TEXT", nullable: true),
                    CorrectAnswer = table.Column<string>(type: "TEXT", nullable: true),
                    QuestionAnswerTimeSecond = table.Column<int>(type: "INTEGER", nullable: false),
                    LocalAnswerTime = table.Column<DateTime>(type: "TEXT", nullable: false),
                    IsTransferred = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_QuestionAnswers", x => x.Id);
                });

            // Settings also has a generated key. The nullable DateTime columns TokenExpire and
            // EndDate may hold NULL, while CreateDate and ProgressTime are NOT NULL, so every
            // insert writes a value for them.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    UserId = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolId = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolCode = table.Column<string>(type: "TEXT", nullable: true),
                    SchoolName = table.Column<string>(type: "TEXT", nullable: true),
                    UserName = table.Column<string>(type: "TEXT", nullable: true),
                    UserSurname = table.Column<string>(type: "TEXT", nullable: true),
                    Token = table.Column<string>(type: "TEXT", nullable: true),
                    TokenExpire = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    JoystickSerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    IsSenkron = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreateDate = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ProgressTime = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Students takes its Id from the caller. JoystickAssignedDate and AbsentDate are
            // nullable. JoystickSerialNumber is plain TEXT with no uniqueness constraint, so two
            // rows may hold the same serial.
            migrationBuilder.CreateTable(
                name: "Students",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassroomId = table.Column<int>(type: "INTEGER", nullable: false),
                    SchoolId = table.Column<int>(type: "INTEGER", nullable: false),
                    NameSurname = table.Column<string>(type: "TEXT", nullable: true),
                    ImageUrl = table.Column<string>(type: "TEXT", nullable: true),
                    SoundUrl = table.Column<string>(type: "TEXT", nullable: true),
                    JoystickSerialNumber = table.Column<string>(type: "TEXT", nullable: true),
                    JoystickAssignedDate = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AbsentDate = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Students", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also removes its rows, so rolling back this migration discards all
            // local data held in these tables.
            migrationBuilder.DropTable(
                name: "Categories");

            migrationBuilder.DropTable(
                name: "Classrooms");

            migrationBuilder.DropTable(
                name: "JoystickLogs");

            migrationBuilder.DropTable(
                name: "Joysticks");

            migrationBuilder.DropTable(
                name: "QuestionAnswers");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "Students");
        }
    }
}
