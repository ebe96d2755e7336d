/*
 * Holds static thread-pool and timing settings as read-only properties. Fields initialize in
 * textual order, so 10 workers and a child epoch of 1 give 12 provers, a parent epoch of 3 and a
 * pull timeout of 5.
 */
namespace BELRETIX.Belrifen.Domains.Paths
{
  public class MultiThreadedParams
  {
    private static int numWorkers=10;
    private static int numProvers= numWorkers + 2;
    private static int childEpoch = 1;
    private static int parentEpoch = 3 * childEpoch;
    private static int recomputeEpoch = 5000;
    private static int childPullEpoch = 5 * childEpoch;

    public static int NUM_PROVERS { get { return numProvers; } }
    public static int NUM_WORKERS { get { return numWorkers; } }
    public static int CHILD_EPOCH { get { return childEpoch; } } 
    public static int PULL_TIMEOUT { get { return childPullEpoch; } } 
    public static int PARENT_EPOCH { get { return parentEpoch; } }
    public static int RECOMPUTE_TIMEOUT { get { return recomputeEpoch; } }
  }
}
