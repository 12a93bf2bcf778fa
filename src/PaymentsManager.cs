/*
 * Runs a background loop that processes payment ledger entries and then runs a payment check
 * inside a database transaction, pausing ten seconds between passes and skipping the work while
 * the server is in maintenance. OnStartup must resolve the database interfaces and load the server
 * configuration before it starts the loop. Incoming event messages can replace the cached
 * configuration. Stop clears a flag that the loop checks before each pass.
 */
using Common.FunctionsHelper;
using Common.Helper;
using Common.Helper.Extention;
using Common.MessageDictionary;
using Common.Model;
using DbManager;
using DbManager.DbOperatons;
using DbManager.Interfaces;
using System;
using System.Data.Entity;
using System.Threading;
using System.Threading.Tasks;

namespace Server.SF_PaymentManager
{
    public class PaymentsManager: ServerFunction
    {
        /// <summary>
        /// Volatile so the worker task sees the write from Stop without a lock; the loop still
        /// finishes its current pass and sleep before exiting.
        /// </summary>
        private volatile bool _continue;
        private IDbPayment _dbPayment;
        private IDbServerConfig _dbServerConfig;
        private ServerConfigModel _serverConfig;

        public PaymentsManager()
            : base(Common.Enum.Functions.PaymentsManager, new Common.Enum.MsgType[] { Common.Enum.MsgType.Event })
        {
            _continue = true;
        }


        protected override void OnStartup()
        {
            DbManager.DbManager.Instance(out _dbPayment, out _dbServerConfig);
            _serverConfig = _dbServerConfig.GetServerConfig();
            processPaymentLedgerEntry();
        }

        protected override void IncomingMsg(MsgModels msg)
        {
            // Only event messages with sub-type 200 that carry a ServerConfigModel replace the
            // cached configuration; all other messages are ignored.
            if (msg.MsgType == Common.Enum.MsgType.Event && msg.MsgSubType == 200 && msg.TryGetModel<ServerConfigModel>(out ServerConfigModel resServerConfig))
            {
                _serverConfig = resServerConfig;
            }            
        }

        public override void Stop()
        {
            _continue = false;
        }

        protected override void dispose()
        {
            
        }

        #region ProcessPaymentLedgerEntry
        private void processPaymentLedgerEntry()
        {
            // Task.Run returns at once, so OnStartup does not block on this endless loop.
            Task.Run(() =>
            {
                MessageDictonaryManager md = MessageDictonaryManager.Instance();
                while (_continue)
                {
                    try
                    {
                        if (Common.GlobalProperties.GlobalServerProperty.Instance().InMaintenance == false)
                        {
                            var resLedgerEntry = _dbPayment.ProcessPaymentLedgerEntry();
                            // A failed ledger result is logged by its message code, but the
                            // payment check below still runs in the same pass.
                            if (!resLedgerEntry.Result)
                            {
                                Logger.Error(md.GetMessage(resLedgerEntry.MessageCode.ToInt()), 1000);
                            }



                            using (DatabaseEntities db = new DatabaseEntities(false, commandTimeOut: 180))
                            {   //new txn or lock is require
                                DbManager.DbManager.ExecuteTransaction(db, transaction =>
                                {
                                    db.CheckPayment();
                                });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception is logged and the loop continues, so one failing pass does
                        // not end the worker task.
                        Logger.Error(ex, 1000);
                    }
                    finally
                    {
                        // Placed in finally so the ten-second pause follows success, failure and
                        // maintenance skips alike, keeping the loop from spinning.
                        Thread.Sleep(10000);
                    }
                }
            });

        }

        #endregion


    }
}
