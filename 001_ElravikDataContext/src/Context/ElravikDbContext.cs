/*
 * Exposes the seven local tables through Set<T>() properties. It changes the model so that
 * Classroom, Student, Joystick and Category keys are never generated by the database, which means
 * every insert must supply an Id. Setting, QuestionAnswer and JoystickLog keep EF's default
 * generated integer keys.
 */
using Elravik.Data.Entities;
using Microsoft.EntityFrameworkCore;

namespace Elravik.Data.Context;

public class ElravikDbContext : DbContext
{
    /// <summary>
    /// The options, including the provider and the connection string, come from the caller.
    /// </summary>
    public ElravikDbContext(DbContextOptions<ElravikDbContext> options) : base(options) { }

    public DbSet<Setting> Settings => Set<Setting>();
    public DbSet<Student> Students => Set<Student>();
    public DbSet<Classroom> Classrooms => Set<Classroom>();
    public DbSet<QuestionAnswer> QuestionAnswers => Set<QuestionAnswer>();
    public DbSet<JoystickLog> JoystickLogs => Set<JoystickLog>();
    public DbSet<Joystick> Joysticks => Set<Joystick>();
    public DbSet<Category> Categories => Set<Category>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Sunucudan gelen kayıtlar sunucunun kimliğini taşır.
        modelBuilder.Entity<Classroom>().Property(x => x.Id).ValueGeneratedNever();
        modelBuilder.Entity<Student>().Property(x => x.Id).ValueGeneratedNever();
        modelBuilder.Entity<Joystick>().Property(x => x.Id).ValueGeneratedNever();
        modelBuilder.Entity<Category>().Property(x => x.Id).ValueGeneratedNever();
    }
}
