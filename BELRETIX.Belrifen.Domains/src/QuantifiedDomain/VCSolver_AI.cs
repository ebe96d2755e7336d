/*
 * Solves a verification-condition program for a least or greatest fixed point. It starts from an
 * extreme candidate and hands invalid candidates to an improver running on the thread pool.
 * FixedPoint builds the first candidate and returns at once if it is already valid; otherwise it
 * queues it and blocks on EndEvent. Through callbacks, SolutionCallBack sorts each new candidate
 * into valid or invalid and queues invalid ones again, and CandidateDoneCallBack retires a
 * candidate. A mutex baton serializes work when single-threaded mode is set.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BELRETIX.Belrifen.ProgramDS;
using static BELRETIX.Belrifen.ProgramDS.Utils;
using BELRETIX.Belrifen.Domains.Paths;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
  public class VCSolver_AI : VCSolver
  {
    public bool DebugMode { set { debugMode = value; } get { return debugMode; } }
    public bool SingleThreaded { set { singleThreaded = value; } }
    /// <summary>
    /// Setting either property throws, since this solver has no enumeration or lattice-endpoint
    /// mode.
    /// </summary>
    public bool DoEnumerateSolutions { set{throw new Exception("Not valid in AI mode.");} }
    public bool DoGenerateLatticeEndpoints {set{throw new Exception("Not valid in AI mode.");}}
    public FixedPointType VerificationFPType { set { verificationFPType = value; } }

    private bool debugMode = false;
    private bool singleThreaded = false;

    private VCProgram Program;

    /// <summary>
    /// Set when one valid solution suffices; then the first valid candidate ends the search.
    /// </summary>
    private bool FindAny;
    /// <summary>
    /// Set once a find-any search has ended; later solution callbacks are ignored.
    /// </summary>
    private bool Finished;

    /// <summary>
    /// Waited on only in single-threaded mode; see AcquireBaton.
    /// </summary>
    private Mutex Baton;
    private ManualResetEvent EndEvent;

    private ImproveSolutions Improver;

    private Set<CandidateSolution> ValidSolutions;
    private Set<CandidateSolution> InvalidSolutions;

    public FixedPointType verificationFPType = FixedPointType.ANY;

    public VCSolver_AI(VCProgram vcProg)
    {
      Program = vcProg;
    }

    public CandidateSolution GreatestFixedPointSome()
    {
      return FixedPointSome(FixedPointType.GFP);
    }

    public CandidateSolution LeastFixedPointSome()
    {
      return FixedPointSome(FixedPointType.LFP);
    }

    public Set<CandidateSolution> GreatestFixedPointAll()
    {
      return FixedPointAll(FixedPointType.GFP);
    }

    public Set<CandidateSolution> LeastFixedPointAll()
    {
      return FixedPointAll(FixedPointType.LFP);
    }

    /// <summary>
    /// Dispatches on verificationFPType, which defaults to ANY and must be set to GFP or LFP first,
    /// or this throws.
    /// </summary>
    public CandidateSolution Solve()
    {
      if (verificationFPType == FixedPointType.GFP)
        return GreatestFixedPointSome();
      else if (verificationFPType == FixedPointType.LFP)
        return LeastFixedPointSome();
      else throw new Exception("The fixedpoint preference for verification has not been set");
    }

    public Set<CandidateSolution> OptimallyWeakest()
    {
      return GreatestFixedPointAll();
    }

    public Set<CandidateSolution> OptimallyStrongest()
    {
      return LeastFixedPointAll();
    }

    public Set<CandidateSolution> OptimalSpecification() { throw new Exception("Not valid in AI mode."); }

    private CandidateSolution FixedPointSome(FixedPointType fpType)
    {
      Set<CandidateSolution> result = FixedPoint(fpType, false);
      // Returns an arbitrary element of the result, since the predicate accepts any solution.
      return result.Find(delegate(CandidateSolution s) { return true; });
    }

    private Set<CandidateSolution> FixedPointAll(FixedPointType fpType)
    {
      return FixedPoint(fpType, true);
    }
    
    private Set<CandidateSolution> FixedPoint(FixedPointType fpType, bool doAll)
    {
      // Shared state is reset on each call, so a new search discards the results of the previous
      // one.
      FindAny = !doAll;
      Finished = false;

      EndEvent = new ManualResetEvent(false);
      ValidSolutions = new HybridSet<CandidateSolution>();
      InvalidSolutions = new HybridSet<CandidateSolution>();

      Baton = new Mutex(false);
      // The caller holds the baton while building the first candidate and releases it only just
      // before waiting, so improvement work that acquires it through the callbacks waits until
      // then.
      AcquireBaton();

      CallBacks_AI CBs = new CallBacks_AI(SolutionCallBack, CandidateDoneCallBack, CurrentSolutions, IsFinished, AcquireBaton, ReleaseBaton);
      Improver = new ImproveSolutions(fpType, Program, CBs, DebugMode);

      // Caps both worker and completion-port threads at NUM_WORKERS.
      System.Threading.ThreadPool.SetMaxThreads(MultiThreadedParams.NUM_WORKERS, MultiThreadedParams.NUM_WORKERS);

      CandidateSolution c0 = Candidate0(fpType);
      if (isValid(c0)) // if first solution is valid, no need to sample
      {
        ValidSolutions.Add(c0);
        return ValidSolutions;
      }
      else
      {
        InvalidSolutions.Add(c0);
        System.Threading.ThreadPool.QueueUserWorkItem(Improver.Improve, c0);
        ReleaseBaton();
        // Blocks until a callback sets EndEvent: either a valid solution arrived in find-any mode,
        // or the invalid set emptied.
        EndEvent.WaitOne(Timeout.Infinite, true);
        // Throws when every invalid candidate was retired without any valid one appearing.
        if (ValidSolutions.IsEmpty) throw new OutofCandidatesException();
        // Takes the baton back before returning, restoring the state the caller held before
        // releasing it.
        AcquireBaton();
        return ValidSolutions;
      }
    }

    public Set<CandidateSolution> CurrentSolutions()
    {
      lock (this)
      {
        // Returns a clone so the improver can iterate it while callbacks change the original.
        return InvalidSolutions.Clone() as Set<CandidateSolution>;
      }
    }
    public void SolutionCallBack(CandidateSolution s)
    {
      lock (this)
      {
        if (Finished) return;
        if (isValid(s)) // if sampled solution is valid, add to results
        {
          ValidSolutions.Add(s);
          if (FindAny)
          {
            EndEvent.Set();
            Finished = true;
          }
        }
        else // if sampled solution is invalid, continue sampling
        {
          InvalidSolutions.Add(s);
          Console.WriteLine("Candidates Count: " + InvalidSolutions.Count);
          QStatistics.GetInstance(debugMode).addCandidates(InvalidSolutions);
          // Each invalid candidate becomes its own improvement job.
          ThreadPool.QueueUserWorkItem(Improver.Improve, s);
        }
      }
    }

    public void CandidateDoneCallBack(CandidateSolution s)
    {
      lock (this)
      {
        InvalidSolutions.Remove(s);
        // Once every invalid candidate has been retired, FixedPoint stops waiting; this is how a
        // find-all search ends.
        if (InvalidSolutions.Count == 0) EndEvent.Set();
      }
    }

    public bool IsFinished()
    {
      lock (this)
      {
        return Finished;
      }
    }

    public void AcquireBaton()
    {
      // The prover instance is obtained on every acquire and released on every release in either
      // threading mode; the mutex is used only when single-threaded.
      Z3TheoremProver.GetInstance();
      if (!singleThreaded) return;
      Baton.WaitOne();
    }

    public void ReleaseBaton()
    {
      Z3TheoremProver.ReleaseInstance();
      if (!singleThreaded) return;
      Baton.ReleaseMutex();
    }


    private bool isValid(CandidateSolution s)
    {
      // Validity is the candidate's own Satisfied flag.
      return s.Satisfied;
    }

    /// <summary>
    /// Builds the start candidate at the extreme for the chosen fixed point. Under GFP, positive
    /// unknowns get only the true predicate and negative ones all their negative base predicates.
    /// Under LFP, positive unknowns get all positive base predicates and negative ones only true.
    /// </summary>
    private CandidateSolution Candidate0(FixedPointType fptype)
    {
      VCProgram P = Program; 
      CandidateSolution c0 = new CandidateSolution(P.Constraints.Count);
      IAbstractElement EmptyPredicate = AbstractElementUtils.GetTrue().ToAbstractElement(false);
      foreach (TopologyNode n in P.Nodes)
      {
	if (n.IsKnown) continue;
	foreach(TopologyNode k in P.UnknownsAtPrgLoc[n.PrgLoc])
	{
	  if (P.UnknownPolarity[k]==Polarity.Positive)
	  {
	    if (fptype == FixedPointType.GFP)
	    {
	      Set<IAbstractElement> preds = new HybridSet<IAbstractElement>();
	      preds.Add(EmptyPredicate);
	      c0.addMap(k, preds);
	    }
	    else c0.addMap(k, new HybridSet<IAbstractElement>(P.PosBasePredicates[k]));
	  }
	  else
	  {
	    if (fptype == FixedPointType.GFP)
	      c0.addMap(k, new HybridSet<IAbstractElement>(P.NegBasePredicates[k]));
	    else
	    {
	      Set<IAbstractElement> preds = new HybridSet<IAbstractElement>();
	      preds.Add(EmptyPredicate);
	      c0.addMap(k, preds);
	    }
	  }
	}
      }
      
      // Then records, per constraint, whether it may still be weakened and whether the start
      // candidate satisfies it.
      for(int i = 0; i < P.Constraints.Count; i++)
      {
	// && binds tighter than ||: a constraint is marked weakenable under GFP when its left side has
	// unknowns, and under LFP when its right side does.
	if(fptype == FixedPointType.GFP && P.Constraints[i].Lhs.Unknowns.Count>0 || fptype == FixedPointType.LFP && P.Constraints[i].Rhs.Unknowns.Count>0)
	  c0.setVCCanWeaken(i);

	// Each validity check is timed under the AI-Validity stopwatch key.
	string t1 = "AI-Validity"; GlobalStopwatch.Start(t1);
	c0.setVCSat(i, new Validity(Program).ValidVC(P.Constraints[i], c0)); 
	GlobalStopwatch.Stop(t1);
      }
      return c0;
    }

    /// <summary>
    /// Prints the map restricted to the given nodes between separator lines, headed by the id and
    /// the size of the whole map.
    /// </summary>
    public static void print(Map<TopologyNode, Set<IAbstractElement>> m, List<TopologyNode> n, string id)
    {
      string dashline = new string('-',100);
      string eqline = new string('=', 100);
      Console.WriteLine(eqline);
      Console.WriteLine(id +"* |map|="+m.Count);
      Console.WriteLine(dashline + "\n" + GenericUtils.DictionaryToStr<TopologyNode, Set<IAbstractElement>>(m.RestrictDomain(n), "\n") + "\n" + dashline);
    }
    /// <summary>
    /// Prints each map in turn under the same message.
    /// </summary>
    public static void print(Set<Map<TopologyNode, Set<IAbstractElement>>> s, List<TopologyNode> n, string msg)
    {
      foreach (Map<TopologyNode, Set<IAbstractElement>> m in s)
        print(m,n,msg);
    }
  }
  
}
