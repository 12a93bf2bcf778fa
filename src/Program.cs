/*
 * Runs a PaymentsManager until a console line or end of input arrives, then stops and disposes it.
 */
using Server.SF_PaymentManager;
using System;

namespace Server
{
    static class Program
    {
        static void Main()
        {
            using (PaymentsManager paymentsManager = new PaymentsManager())
            {
                paymentsManager.Start();
                Console.ReadLine();
                paymentsManager.Stop();
            }
        }
    }
}
