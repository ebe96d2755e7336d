/*
 * Runs an endless recompute loop: each pass waits for the shared ManualResetEvent or a timeout,
 * invokes the supplied callback, then resets the event so the next pass waits again.
 */
using System;
using System.Threading;


namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class PartialComputer
    {
        Permission ComputePartialSolution;
        ManualResetEvent CheckPartialEvent;

        public PartialComputer(ManualResetEvent checkPartialEvent, Permission computePartialCB)
        {
            ComputePartialSolution = computePartialCB;
            CheckPartialEvent = checkPartialEvent;
        }

        /// <summary>
        /// Never returns, so callers must run it on its own thread; a timeout still triggers a
        /// recompute, and only the console message differs.
        /// </summary>
        public void Spin()
        {
            System.Console.WriteLine("Partial Computer Started");
            while (true)
            {
                //only start recompute after pausing for a while
                if (!CheckPartialEvent.WaitOne(MultiThreadedParams.RECOMPUTE_TIMEOUT, true))
                    writeMessage("Timeout");
                else
                    writeMessage("Recomputing");

                //Recompute Internal Solutions
                ComputePartialSolution();

                //wait for checkpartial event to be fired next time
                CheckPartialEvent.Reset();
            }

        }

        void writeMessage(string p)
        {
            // Ends with a carriage return, so successive status messages overwrite the same
            // console line.
            System.Console.Write("\t\t" + p + "\r");
        }
    }
}
