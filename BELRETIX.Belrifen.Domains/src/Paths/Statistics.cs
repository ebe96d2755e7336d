/*
 * Gathers solver statistics in one shared instance: optimal and optimal-negative solution counts,
 * prover queries with their times and decisions, and candidate counts. While the static switch is
 * off, the recording methods return at once. When it is on, they append to lists under a lock on
 * the instance. ToString summarizes the list sizes. ToFile appends every recorded entry, with
 * queries sorted from slowest to fastest, and overwrites the target file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;
using System.IO;

namespace BELRETIX.Belrifen.Domains.Paths
{
  public class Statistics
  {
    /// <summary>
    /// Static, so setting IsLogging through any reference turns recording on or off for the whole
    /// process.
    /// </summary>
    private static bool STATS_ON = true;
    private List<int> optNegSolutions;
    private List<int> optSolutions;
    private List<Four<long, ConjunctiveFact, ConjunctiveFact, bool>> queries;
    private List<int> candidates;

    private static Statistics instance;
    private bool debug;

    public bool IsLogging { get { return STATS_ON; } set { STATS_ON = value; } }

    /// <summary>
    /// The debug flag only counts on the call that creates the instance; later arguments are
    /// ignored.
    /// </summary>
    public static Statistics GetInstance(bool debug)
    {
      if (instance == null)
	instance = new Statistics(debug);
      return instance;
    }

    private Statistics(bool debug)
    {
      this.debug = debug;
      Reset();
    }

    /// <summary>
    /// Replaces every list with an empty one, dropping everything recorded so far.
    /// </summary>
    public void Reset()
    {
      this.optNegSolutions = new List<int>();
      this.optSolutions = new List<int>();
      this.queries = new List<Four<long, ConjunctiveFact, ConjunctiveFact, bool>>();
      this.candidates = new List<int>();
    }

    /// <summary>
    /// Records one size per unknown: a map whose two unknowns hold 3 and 1 facts appends 3 and then
    /// 1.
    /// </summary>
    public void addOptNeg(Map<Unknown, Set<Fact>> t)
    {
      if (!STATS_ON) return;

      int s;
      lock (this)
      {
	foreach (Unknown k in t.Keys)
	{
	  s = t[k].Count;
	  this.optNegSolutions.Add(s);
	}
      }
    }
    /// <summary>
    /// Records how many optimal solutions one batch contained.
    /// </summary>
    public void addOptSol(Set<Map<Unknown, Set<Fact>>> optSols)
    {
      if (!STATS_ON) return;
      this.log<int>(optSolutions, optSols.Count);
    }

    public void queryStats(ConjunctiveFact l, ConjunctiveFact r, bool decision, long time)
    {
      if (!STATS_ON) return;
      // Time is stored first so entries can later be ordered by it.
      this.log<Four<long, ConjunctiveFact, ConjunctiveFact, bool>>(queries, new Four<long, ConjunctiveFact, ConjunctiveFact, bool>(time, l, r, decision));
    }
    
    private void log<T>(List<T> log, T item)
    {
      lock (this)
      {
	log.Add(item);
      }
    }

    public override string ToString()
    {
      string eqline = new string('=', 79) + "\n";
      if (!STATS_ON) return eqline + "STATS ARE OFF\n" + eqline;
      string ret = "";
      ret += "# Statistics: \n";
      lock (this)
      {
        ret += "# Number of Queries to Prover: " + this.queries.Count + "\n";
        ret += "# Optimal Solutions Count: " + this.optSolutions.Count + "\n";
        ret += "# Optimal Negative Solutions Count: " + this.optNegSolutions.Count + "\n";
        ret += "# Number of steps: " + this.candidates.Count + "\n";
      }
      return ret;
    }
    public void ToFile(string filename)
    {
      string statstext = this.ToString() + "\n";
      string optSolText = "";
      string optNegText = "";
      string candidatesText = "";
      string queryText = "";

      lock (this)
      {
        // Sorts a copy so the recorded order of queries is kept.
        List<Four<long, ConjunctiveFact, ConjunctiveFact, bool>> newqueries = new List<Four<long, ConjunctiveFact, ConjunctiveFact, bool>>(this.queries);
        newqueries.Sort(this.orderByTime);
        foreach (Four<long, ConjunctiveFact, ConjunctiveFact, bool> t in newqueries)
          queryText += t + "\n";

        foreach (int sol in this.optSolutions)
          optSolText += "OPT\t" + sol + "\n";

        foreach (int sol in this.optNegSolutions)
          optNegText += "NEG\t" + sol + "\n";

        foreach (int sol in this.candidates)
          candidatesText += "CND\t" + sol + "\n";
      }
      writeToFile(filename, statstext + "\n" + queryText + "\n" + optSolText + "\n" + optNegText + "\n" + candidatesText + "\n");
    }
    private int orderByTime(Four<long, ConjunctiveFact, ConjunctiveFact, bool> a, Four<long, ConjunctiveFact, ConjunctiveFact, bool> b)
    {
      // Compares b to a, giving descending time: times 5, 20, 12 come out as 20, 12, 5.
      return b.First.CompareTo(a.First);
    }

    static void writeToFile(string filename, string content)
    {
      // Removes any existing file so the new content replaces it; lines end with CRLF.
      if (File.Exists(filename)) File.Delete(filename);
      StreamWriter w = new StreamWriter(filename);
      w.NewLine = "\r\n";
      w.WriteLine(content);
      w.Close();
    }

  }
}
