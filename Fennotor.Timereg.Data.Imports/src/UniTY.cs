/*
 * Timereg's year database (ty..): the transactions that TransImport creates, with their invoice
 * and payroll details. Database first, as UniT; every ID is assigned by the import.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace Fennotor.Timereg.Data.UniTY
{
    public partial class UniTYDbContext : DbContext
    {
        /// <summary>
        /// Passing null turns off Entity Framework's database initializer, so the context never
        /// creates or checks the schema; the tables must already exist.
        /// </summary>
        static UniTYDbContext()
        {
            Database.SetInitializer<UniTYDbContext>(null);
        }

        /// <summary>
        /// True makes the context own the connection and dispose it together with itself.
        /// </summary>
        public UniTYDbContext(DbConnection connection) : base(connection, true)
        {
        }

        public virtual DbSet<TransMain> TransMain { get; set; }
        public virtual DbSet<TransInvoice> TransInvoice { get; set; }
        public virtual DbSet<TransPayroll> TransPayroll { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Without this, Entity Framework would map TransMain to a table named TransMains; here
            // each entity name is its table name.
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            // WithOptional makes TransMainRef a nullable foreign key, so an invoice or payroll row
            // may exist without a TransMain.
            modelBuilder.Entity<TransMain>().HasMany(x => x.TransInvoice).WithOptional().HasForeignKey(x => x.TransMainRef);
            modelBuilder.Entity<TransMain>().HasMany(x => x.TransPayroll).WithOptional().HasForeignKey(x => x.TransMainRef);
            // With no database-generated value, an ID left unset is inserted as 0, so two new rows
            // of one type that are both left unset clash on the key.
            modelBuilder.Entity<TransMain>().Property(x => x.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<TransInvoice>().Property(x => x.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
            modelBuilder.Entity<TransPayroll>().Property(x => x.ID).HasDatabaseGeneratedOption(DatabaseGeneratedOption.None);
        }
    }

    public partial class TransMain
    {
        public TransMain()
        {
            // Empty sets let invoice and payroll rows be added to a new TransMain without a null
            // check.
            this.TransInvoice = new HashSet<TransInvoice>();
            this.TransPayroll = new HashSet<TransPayroll>();
        }

        public int ID { get; set; }
        public Nullable<int> ParentRef { get; set; }
        public Nullable<int> EmployeeRef { get; set; }
        public Nullable<DateTime> TransDate { get; set; }
        public Nullable<decimal> Hours { get; set; }
        public Nullable<int> OrderRef { get; set; }
        public string Text { get; set; }
        public Nullable<int> DutyRef { get; set; }
        public Nullable<DateTime> RegDateAndTime { get; set; }
        public Nullable<int> GroupArchiveRef { get; set; }
        public Nullable<int> GroupInvoiceRef { get; set; }
        public Nullable<int> GroupPayrollRef { get; set; }

        public virtual ICollection<TransInvoice> TransInvoice { get; set; }
        public virtual ICollection<TransPayroll> TransPayroll { get; set; }
    }

    public partial class TransInvoice
    {
        public int ID { get; set; }
        public Nullable<int> TransMainRef { get; set; }
        public string ArticleRef { get; set; }
        public Nullable<decimal> Quantity { get; set; }
        public Nullable<decimal> Price { get; set; }
    }

    public partial class TransPayroll
    {
        public int ID { get; set; }
        public Nullable<int> TransMainRef { get; set; }
        public Nullable<int> GridColRef { get; set; }
        public Nullable<decimal> Quantity { get; set; }
    }
}
