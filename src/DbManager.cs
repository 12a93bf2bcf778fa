/*
 * Data access to the SQLite file payments.db through Entity Framework 6. Each operation object
 * opens its own DatabaseEntities context, runs raw SQL and disposes the context, so no context is
 * shared between calls. SQLiteConfiguration registers the SQLite provider factory and services
 * that the context needs.
 */
using Common.MessageDictionary;
using Common.Model;
using DbManager.Interfaces;
using System;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Linq;

namespace DbManager
{
    public class DbManager
    {
        public static void Instance(out IDbPayment dbPayment, out IDbServerConfig dbServerConfig)
        {
            dbPayment = new DbOperatons.DbPayment();
            dbServerConfig = new DbOperatons.DbServerConfig();
        }

        /// <summary>
        /// Commits only after action returns; if action throws, the transaction is disposed without
        /// Commit.
        /// </summary>
        public static void ExecuteTransaction(DatabaseEntities db, Action<DbContextTransaction> action)
        {
            using (DbContextTransaction transaction = db.Database.BeginTransaction())
            {
                action(transaction);
                transaction.Commit();
            }
        }
    }

    public class DatabaseEntities : DbContext
    {
        /// <summary>
        /// The second base argument makes the context own the connection, so disposing the context
        /// disposes the connection too.
        /// </summary>
        public DatabaseEntities(bool lazyLoadingEnabled = true, int commandTimeOut = 30)
            : base(new SQLiteConnection("Data Source=payments.db"), true)
        {
            Configuration.LazyLoadingEnabled = lazyLoadingEnabled;
            Database.CommandTimeout = commandTimeOut;
        }

        /// <summary>
        /// Marks each payment whose Paid has reached Amount as paid and returns the number of rows
        /// the UPDATE touched.
        /// </summary>
        public int CheckPayment()
        {
            return Database.ExecuteSqlCommand("UPDATE Payment SET IsPaid = 1 WHERE Paid >= Amount");
        }
    }

    public class SQLiteConfiguration : DbConfiguration
    {
        public SQLiteConfiguration()
        {
            SetProviderFactory("System.Data.SQLite", SQLiteFactory.Instance);
            SetProviderServices("System.Data.SQLite", (DbProviderServices)SQLiteProviderFactory.Instance.GetService(typeof(DbProviderServices)));
        }
    }
}

namespace DbManager.Interfaces
{
    public interface IDbPayment
    {
        ResultModel ProcessPaymentLedgerEntry();
    }

    public interface IDbServerConfig
    {
        ServerConfigModel GetServerConfig();
    }
}

namespace DbManager.DbOperatons
{
    public class DbPayment : IDbPayment
    {
        public ResultModel ProcessPaymentLedgerEntry()
        {
            using (DatabaseEntities db = new DatabaseEntities())
            {
                // Adds each payment's unprocessed ledger sum to Paid before flagging those entries
                // processed, so the order matters. Entries whose PaymentId matches no payment stay
                // unprocessed. For example, entries of 10 and 15 for payment 3 raise its Paid by
                // 25.
                db.Database.ExecuteSqlCommand("UPDATE Payment SET Paid = Paid + (SELECT SUM(Amount) FROM PaymentLedgerEntry WHERE Processed = 0 AND PaymentId = Payment.Id) WHERE Id IN (SELECT PaymentId FROM PaymentLedgerEntry WHERE Processed = 0); " +
                    "UPDATE PaymentLedgerEntry SET Processed = 1 WHERE Processed = 0 AND PaymentId IN (SELECT Id FROM Payment)");
                // Result is true only when no unprocessed entry lacks a payment; otherwise it is
                // false with PaymentNotFound.
                bool found = !db.Database.SqlQuery<long>("SELECT 1 FROM PaymentLedgerEntry WHERE Processed = 0 AND PaymentId NOT IN (SELECT Id FROM Payment)").Any();
                return new ResultModel { Result = found, MessageCode = found ? MessageCode.Success : MessageCode.PaymentNotFound };
            }
        }
    }

    public class DbServerConfig : IDbServerConfig
    {
        public ServerConfigModel GetServerConfig()
        {
            using (DatabaseEntities db = new DatabaseEntities())
            {
                // Single throws unless ServerConfig holds exactly one row.
                return db.Database.SqlQuery<ServerConfigModel>("SELECT Id FROM ServerConfig").Single();
            }
        }
    }
}
