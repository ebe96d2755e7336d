/*
 * Runs a callback in an endless loop. Each pass waits for the event or for a timeout, prints which
 * one happened to the console, calls the callback, and then clears the event.
 */
using System;
using System.Collections.Concurrent;
using BELRETIX.Belrifen.ProgramDS;
using BELRETIX.Belrifen.Domains.QuantifiedDomain;
using System.Threading;

namespace BELRETIX.Belrifen.Domains.Paths {
    public class PartialComputer{
        Permission ComputePartialSolution;
        ManualResetEvent CheckPartialEvent;
        public PartialComputer(ManualResetEvent checkPartialEvent, Permission computePartialCB)
        {
            ComputePartialSolution = computePartialCB;
            CheckPartialEvent = checkPartialEvent;
        }
        public void Spin()
        {
            Console.WriteLine("Partial Computer Started");
            while (true)
            {
                // The callback runs on both branches, so a timeout alone still triggers a
                // recompute. The wait's result only picks the status message.
                if (!CheckPartialEvent.WaitOne(MultiThreadedParams.RECOMPUTE_TIMEOUT, true))
                    writeMessage("Timeout");
                else
                    writeMessage("Recomputing");
                ComputePartialSolution();
                CheckPartialEvent.Reset();

            }

        }

        private void writeMessage(string message)
        {
            // The trailing '\r' returns the cursor, so each status overwrites the previous one on
            // the same console line.
            Console.Write("\t\t" + message + "\r");
        }
    }
}
