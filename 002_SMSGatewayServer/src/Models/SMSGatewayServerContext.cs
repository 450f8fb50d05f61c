/*
 * Entity Framework Core context that maps the SMS gateway's seven tables to their model classes.
 * Contexts created with options use those options; otherwise OnConfiguring builds a SQL Server
 * connection from static settings. OnModelCreating sets table and column names, length limits, a
 * shared collation, store defaults, one index and the SMS log's link to gateways.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace SMSGatewayServer.Models
{
    public class SMSGatewayServerContext : DbContext
    {
        /// <summary>
        /// Used without dependency injection; the connection then comes from OnConfiguring.
        /// </summary>
        public SMSGatewayServerContext()
        {
        }

        public SMSGatewayServerContext(DbContextOptions<SMSGatewayServerContext> options)
            : base(options)
        {
        }

        public virtual DbSet<FrontendsUrl> FrontendsUrls { get; set; }
        public virtual DbSet<Gateway> Gateways { get; set; }
        public virtual DbSet<MailAccount> MailAccounts { get; set; }
        public virtual DbSet<Smslog> Smslogs { get; set; }
        public virtual DbSet<SmsreceiveLog> SmsreceiveLogs { get; set; }
        public virtual DbSet<TableDatabaseInformation> TableDatabaseInformations { get; set; }
        public virtual DbSet<WebServicesSetting> WebServicesSettings { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Skipped when the options already name a database provider, so the built-in
            // connection applies only when none was given.
            if (!optionsBuilder.IsConfigured)
            {
                // Server, catalog, user and password are read from static fields of
                // Init.SMSGatewayServer.UserManagement each time a context is configured, and the
                // connection uses TCP with a SQL login.
                optionsBuilder.UseSqlServer($"Data Source=tcp:{Init.SMSGatewayServer.UserManagement.StudentsServer};Initial Catalog={Init.SMSGatewayServer.UserManagement.StudentsServerDataBaseName};User Id={Init.SMSGatewayServer.UserManagement.StudentsServerUser};Password={Init.SMSGatewayServer.UserManagement.StudentsServerPassword}");
                // Silences two warnings: the one for First without ordering, which
                // GetDatabaseInformation uses on its table, and the one raised for bool properties
                // with store defaults such as UseSsl and Write2SmslogOnly.
                optionsBuilder.ConfigureWarnings(warnings => warnings.Ignore(CoreEventId.FirstWithoutOrderByAndFilterWarning, RelationalEventId.BoolWithDefaultWarning));
            }
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // CI_AS makes text comparisons in queries case-insensitive and accent-sensitive.
            modelBuilder.UseCollation("Danish_Norwegian_CI_AS");


            modelBuilder.Entity<FrontendsUrl>(entity =>
            {
                // Gateway, MailAccount and WebServicesSetting set no table, so they map to tables
                // named after their DbSet properties: Gateways, MailAccounts and
                // WebServicesSettings.
                entity.ToTable("FrontendsURL");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.Url)
                    .HasMaxLength(100)
                    .HasColumnName("URL");
            });

            modelBuilder.Entity<Gateway>(entity =>
            {

                entity.Property(e => e.Id)
                    .HasColumnName("ID");

                // With a store default, EF leaves a property out of an insert when it holds the
                // CLR default, so a ModemType of 0 is saved as 1.
                entity.Property(e => e.ModemType).HasDefaultValueSql("((1))");
                entity.Property(e => e.Password)
                    .HasMaxLength(100).HasDefaultValueSql("('')");

                entity.Property(e => e.Url)
                    .HasMaxLength(100)
                    .HasColumnName("URL");

                entity.Property(e => e.UserName)
                    .HasMaxLength(100).HasDefaultValueSql("('')");
            });

            modelBuilder.Entity<MailAccount>(entity =>
            {

                entity.Property(e => e.Id)
                    .HasColumnName("ID");

                entity.Property(e => e.Description).HasMaxLength(250);

                entity.Property(e => e.MailAccountFrom).HasMaxLength(250);

                entity.Property(e => e.MailAccountMailServer).HasMaxLength(250);

                entity.Property(e => e.MailAccountPassword).HasMaxLength(250);

                entity.Property(e => e.MailAccountTo).HasMaxLength(250);

                entity.Property(e => e.MailAccountUserName).HasMaxLength(250);

                // In the same way, a PortNumber of 0 is inserted as 25.
                entity.Property(e => e.PortNumber).HasDefaultValueSql("((25))");

                entity.Property(e => e.UseSsl)
                    .IsRequired()
                    .HasColumnName("UseSSL")
                    .HasDefaultValueSql("('False')");
            });

            modelBuilder.Entity<Smslog>(entity =>
            {
                entity.ToTable("SMSLog");

                // Composite index on SMS_ID then Status, so lookups by SMS id alone, or by SMS id
                // and status, can use it.
                entity.HasIndex(e => new { e.SmsId, e.Status }, "SMSLog_Index1");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.GatewayId).HasColumnName("Gateway_ID");

                entity.Property(e => e.Message).HasMaxLength(2048);

                entity.Property(e => e.ModemType).HasDefaultValueSql("((1))");

                entity.Property(e => e.SendToPhone).HasMaxLength(100);

                entity.Property(e => e.SmsId).HasColumnName("SMS_ID");

                // An insert with Status 0 stores -1, since 0 is the int default.
                entity.Property(e => e.Status).HasDefaultValueSql("('-1')");


                entity.Property(e => e.WhenSent).HasColumnType("datetime");

                entity.Property(e => e.WhenSubmitted).HasColumnType("datetime");

                // Gateway_ID is nullable, so a log row may belong to no gateway. Deleting a
                // gateway through EF also deletes its log rows.
                entity.HasOne(d => d.Gateway)
                    .WithMany(p => p.Smslogs)
                    .HasForeignKey(d => d.GatewayId)
                    .OnDelete(DeleteBehavior.Cascade)
                    .HasConstraintName("FK_SMSLog_Gateways");




            });

            modelBuilder.Entity<SmsreceiveLog>(entity =>
            {
                entity.ToTable("SMSReceiveLog");

                entity.Property(e => e.Id).HasColumnName("ID");

                entity.Property(e => e.Message).HasMaxLength(1024);

                entity.Property(e => e.ModemType).HasDefaultValueSql("((1))");

                entity.Property(e => e.PhoneNumber).HasMaxLength(50);

                entity.Property(e => e.ReceivedFromGateway).HasColumnType("datetime");

                entity.Property(e => e.Status).HasMaxLength(1024);

                // A null WhenWritten2Db on insert lets the server stamp the row with getdate().
                entity.Property(e => e.WhenWritten2Db)
                    .HasColumnType("datetime")
                    .HasColumnName("WhenWritten2DB")
                    .HasDefaultValueSql("(getdate())");
            });

            modelBuilder.Entity<TableDatabaseInformation>(entity =>
            {
                // Keyed by Number, not Id, and the key constraint carries this fixed name.
                entity.HasKey(e => e.Number)
                    .HasName("PK__Table_Da__78A1A19C3E52440B");

                entity.ToTable("Table_DatabaseInformation");

                // Zeros on insert become store defaults: CountryCode 45, Days2KeepLogEntries 100
                // and LocalNumberLength 8.
                entity.Property(e => e.CountryCode).HasDefaultValueSql("('45')");

                entity.Property(e => e.DatabaseVersion).HasMaxLength(250);

                entity.Property(e => e.Days2KeepLogEntries).HasDefaultValueSql("('100')");

                entity.Property(e => e.LocalNumberLength).HasDefaultValueSql("((8))");

                // A null UserName or Password on insert is stored as 'admin'.
                entity.Property(e => e.Password).HasMaxLength(100).HasDefaultValueSql("('admin')");

                entity.Property(e => e.UserName).HasMaxLength(100).HasDefaultValueSql("('admin')");

                entity.Property(e => e.Write2SmslogOnly)
                    .IsRequired()
                    .HasColumnName("Write2SMSLogOnly")
                    .HasDefaultValueSql("('false')"); ;
            });

            modelBuilder.Entity<WebServicesSetting>(entity =>
            {

                entity.Property(e => e.Id)
                    .HasColumnName("ID");

                // Null anonymous credentials on insert are stored as empty strings.
                entity.Property(e => e.AnonymousPassword).HasMaxLength(100).HasDefaultValueSql("('')");

                entity.Property(e => e.AnonymousUserName).HasMaxLength(100).HasDefaultValueSql("('')");

            });
        }
    }
}
