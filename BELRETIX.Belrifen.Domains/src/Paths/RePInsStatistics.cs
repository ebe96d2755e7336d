/*
 * Collects per-iteration timings for four phases in one process-wide instance and reports their
 * averages. Each addIterationStats call appends one record and bumps the count, and ToString
 * averages all records into text.
 */
using System.Collections.Generic;

namespace BELRETIX.Belrifen.Domains.Paths
{
  public class RePinsStatistics
  {
    /// <summary>
    /// Counts added records and moves in step with iterationStats.Count.
    /// </summary>
    int numIter;
    class IterStats
    {
      public long symEx;
      public long cnstrRedn;
      public long cnstrSolv;
      public long prioritize;

      public IterStats(long s, long cr, long cs, long p)
      {
	this.symEx = s;
	this.cnstrRedn = cr;
	this.cnstrSolv = cs;
	this.prioritize = p;
      }
    }
    List<IterStats> iterationStats;

    private static RePinsStatistics instance;

    public static RePinsStatistics GetInstance()
    {
      // Creates the shared instance lazily on first use.
      if (instance == null) instance = new RePinsStatistics();
      return instance;
    }

    private RePinsStatistics()
    {
      numIter = 0;
      iterationStats = new List<IterStats>();
    }

    public void addIterationStats(long symEx, long cnstrR, long cnstrS, long prior)
    {
      iterationStats.Add(new IterStats(symEx, cnstrR, cnstrS, prior));
      numIter++;
    }
    
    public override string ToString()
    {
      long symExAvg, rednAvg, solvAvg, priorAvg;
      this.getAverages(out symExAvg, out rednAvg, out solvAvg, out priorAvg);
      
      string globalStats = "# Statistics: \n";
      lock (this)
      {
        globalStats += "# Number of Iterations: " + numIter + "\n";
        globalStats += "Avg Symbolic Execution Time: " + symExAvg + "\n";
        globalStats += "Avg Constraint Reduction Time: " + rednAvg + "\n";
        globalStats += "Avg Constraint Solving Time: " + solvAvg + "\n";
        globalStats += "Avg Prioritizing Time: " + priorAvg + "\n";
      }
      return globalStats;
    }
    private void getAverages(out long symExAvg, out long rednAvg, out long solvAvg, out long priorAvg)
    {
      priorAvg=solvAvg=rednAvg=symExAvg=0;
      // With no iterations every average stays 0 rather than dividing by zero.
      if (numIter == 0) return;
      foreach (IterStats iter in this.iterationStats)
      {
	symExAvg += iter.symEx;
	rednAvg += iter.cnstrRedn;
	solvAvg += iter.cnstrSolv;
	priorAvg += iter.prioritize;
      }
      // Integer division truncates: symbolic execution times of 4 and 5 over two iterations sum to
      // 9 and average to 4.
      symExAvg /= numIter;
      rednAvg /= numIter;
      solvAvg /= numIter;
      priorAvg /= numIter;
    }
  }
}
