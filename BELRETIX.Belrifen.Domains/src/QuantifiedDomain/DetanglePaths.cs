using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain {
    public class DetanglePaths<T> where T : class {
        //this must be a set of atoms and must always be so
        private Set<GuardParam> Guards;

        //every guard as it was added, before any positives were moved into A
        private Set<GuardParam> AddedGuards;

        //this must always be non-intersecting sets
        PairOne<Set<T>> ACC;

        bool AccValid;

        /// <summary>
        /// This is C, the union of all negatives. It is recomputed lazily after an Add.
        /// </summary>
        public Set<T> Negative {
            get {
                if (!AccValid) recomputeACC();
                return ACC.R;
            }
        }

        /// <summary>
        /// This is A, the positives that are not in C.
        /// </summary>
        public Set<T> Positive {
            get {
                if (!AccValid) recomputeACC();
                return ACC.L;
            }
        }

        public int Count {
            get {
                return Guards.Count;
            }
        }
        int MAXSETS = 2;

        public DetanglePaths() {
            Guards = new HybridSet<GuardParam>();
            AddedGuards = new HybridSet<GuardParam>();
            AccValid = false;
            ACC = null;
        }

        private class GuardParam {
            public EqList<T> Neg;
            public EqList<T> Pos;

            public GuardParam(EqList<T> p, EqList<T> n) {
                Pos = p;
                Neg = n;
            }

            public override bool Equals(object obj) {
                if (!(obj is GuardParam))
                    return false;
                GuardParam p = obj as GuardParam;
                // Equality compares the EqList values of both sides, so two guards with the same
                // atoms are the same guard and collapse in Guards.
                return Neg.Equals(p.Neg) && Pos.Equals(p.Pos);
            }

            public override int GetHashCode() {
                return Neg.GetHashCode() ^ Pos.GetHashCode();
            }
        }

        /// <summary>
        /// Rebuilds A and C from the added guards and rebuilds the guards from them, so Count can
        /// drop after any call. Example: guards [x|a] and [|a,b] give C={a,b} and A={x}, and the
        /// first guard becomes [|a].
        /// </summary>
        private void recomputeACC() {
            //compute A and C
            Set<T> A = new HybridSet<T>();
            Set<T> C = new HybridSet<T>();

            //C is just the union of all the negs in guards
            foreach (GuardParam g in AddedGuards) {
                // C must be complete before the positives are filtered below, because a positive
                // stays on its guard only if it appears as a negative in some guard.
                C.AddAll(g.Neg);
            }

            //A is the union of all positives, but the positives
            //are restricted to not be in C
            Guards = new HybridSet<GuardParam>();
            foreach (GuardParam g in AddedGuards) {
                A.AddAll(g.Pos.FindAll(delegate(T uc) { return !C.Contains(uc); }));
                // Each guard keeps only the positives that are also in C, and every other positive
                // has just been moved into A, so A and C never share an element.
                Guards.Add(new GuardParam(new EqList<T>(g.Pos.FindAll(delegate(T uc) { return C.Contains(uc); })), g.Neg));
            }

            //we have refined the knowledge base, so we want no empty atoms of the form {[],[]}
            Set<GuardParam> remaining = new HybridSet<GuardParam>();
            foreach (GuardParam g in Guards) {
                if (g.Neg.Count != 0 || g.Pos.Count != 0)
                    remaining.Add(g);
            }
            // Guards emptied by the filtering carry no condition, and dropping them keeps the
            // pairing search below from matching against {[],[]}.
            Guards = remaining;

            ACC = new PairOne<Set<T>>(A, C);
            AccValid = true;
        }

        public void Add(EqList<T> pairPos, EqList<T> pairNeg) {
            GuardParam g = new GuardParam(pairPos, pairNeg);
            // A duplicate guard leaves the set unchanged, and the cached A and C stay valid.
            if (!AddedGuards.Contains(g)) {
                AddedGuards.Add(g);
                Guards.Add(g);
                AccValid = false;
            }
        }


        /*
         This function is useful in the following situation:
         Suppose you want to drop all stores X!=nil. Then you add several
         guards (in a non-structured manner) to achieve this effect.
         Say your guards are:
         Gu1: [g1n1, g1n2 |  ]
         Gu2: [g2n1, g2n2 |  ]
         Gu3: [g3n1 | g3p1]?

         We cannot just lose the Gu3 guard and do the following:
         IF g1n1? AND g1n2? THEN C[] := Nil FI
         IF g2n1? AND g2n2? THEN C[] := Nil FI
         IF g3n1? THEN C[] := Nil FI
         this actually loses the (g3n1?) -> C[]' = Nil command

         So we need a assignment block-like command like:
         IF g1n1? && g1n2? && not ( g2n1? && g2n2? && not g3n1? ) OR (g2n1? && g2n2? && g3n1? )
         THEN C[] := Nil

         We now have 2 options, either to create a single BigAnd datatype or to
         preprocess control flow. The former suffices for the current abstraction domains
         like [planner+gc, receiver, swing template, app template]

         but the latter would also be useful since countLive is much simpler with proper control flow
         Example of aic and discrete instrumentation with removal of missing atoms, when planner analyzed,
         then countLive, then planner.

         IF vL[,] AND vC[,] THEN SL1[,] := [#0,] FI
         IF vL[,] AND not vC[,] THEN SL2[,] := [#1,] FI
         IF not vL[,] AND vC[,] THEN SC[,] := vE[,] FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,lq,SE1[r,lq]]? AND not UNLOCKEDT[r,lq,SE1[r,lq]]? THEN gC[,] := SE1[r,lq]#0 FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,lq,SE1[r,lq]]? AND UNLOCKEDT[r,lq,SE1[r,lq]]? THEN gC[,] := SE1[r,lq]#1 FI
         IF not vL[,] AND not vC[,] AND not GOTCHT[r,lq,SE1[r,lq]]? THEN gC[,] := SE1[r,lq]#2 FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,wq,SE2[r,wq]]? AND not UNLOCKEDT[r,wq,SE2[r,wq]]? AND not LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#0 FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,wq,SE2[r,wq]]? AND not UNLOCKEDT[r,wq,SE2[r,wq]]? AND LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#2 FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,wq,SE2[r,wq]]? AND UNLOCKEDT[r,wq,SE2[r,wq]]? AND not LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#1 FI
         IF not vL[,] AND not vC[,] AND GOTCHT[r,wq,SE2[r,wq]]? AND UNLOCKEDT[r,wq,SE2[r,wq]]? AND LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#3 FI
         IF not vL[,] AND not vC[,] AND not GOTCHT[r,wq,SE2[r,wq]]? AND not LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#5 FI
         IF not vL[,] AND not vC[,] AND not GOTCHT[r,wq,SE2[r,wq]]? AND LACKQT_FULL[wq]? THEN gC[,] := SE2[r,wq]#6 FI
         IF NEXT_EXISTSc[wq]? THEN cC[,] := wq FI
         IF NEXT_EXISTSg[wq]? THEN gC[,] := wq FI
         IF NEXT_EXISTSs[wq]? AND not LACKQT_FULL[wq]? THEN lC[,] := wq FI
         IF NEXT_EXISTSg[lq]? THEN gC[,] := lq FI
         IF NEXT_EXISTSs[lq]? THEN lC[,] := lq FI

         Here, if vL is false and vC is false, then gC can be trivially constructed,
         and if LACKQT_FULL[wq] is false, then eventually, gC needs to be set
         (yet we cannot see this from the above rules)

        */
        public List<EqList<T>> GetGuardedCmdTuples() {
            //the proposed tuples of candidate guards
            List<EqList<T>> guardedCmds = new List<EqList<T>>();

            //ensure proper datastructures
            recomputeACC();

            List<GuardParam> blackList = new List<GuardParam>();
            foreach (GuardParam s in Guards) {
                //if this guard has already been taken, mark its replacement and proceed
                if (blackList.Contains(s) || (s.Pos.Count != 0) || (s.Neg.Count == 0))
                    continue;

                //this guard is like [a,b,c|] which is of the form not(C)
                Set<T> set = new HybridSet<T>(s.Neg);
                List<GuardParam> foundElems = new List<GuardParam>();
                foundElems.Add(s);
                bool failure = true;
                EqList<T> newGuardTuple = new EqList<T>();
                // Each step removes exactly one atom from set. The loop ends with success only
                // when set is empty, and success means every atom was moved into the tuple.
                while (set.Count != 0) {
                    //find the other guard whose set of atoms come within a Hamming
                    //distance of 1 from the first, ie two sets are the same but have one element out of place
                    //for instance s vs t is such a pair if s = [a,b,c|] and t = [a,b,d|]
                    //we are guaranteed that only 1 such element will remain in the end because of the way we build up s
                    GuardParam t = findWithHammingDistOne(set, blackList);

                    //if there is no such element, or is more than one, we have a problem
                    //and we break out of this one trying to add the candidate to the set
                    if (t == null) {
                        // Here false marks that no unique partner was found. The flag stays true
                        // only when the loop drains set completely.
                        failure = false;
                        break;
                    }
                    //t now contains exactly one candidate x that differs from s in one element
                    //we now want to find the positive that is candidate for rearrangement
                    //and add it to the tuple of atoms being built up, while removing it from s's set
                    foundElems.Add(t);
                    // A partner found with Hamming distance one has exactly one positive, so any
                    // other count means the guards break the expected shape.
                    if (!(t.Pos.Count == 1))
                        throw new Exception("Has to have one positive");

                    T moving = t.Pos.ToList()[0];

                    //we want to add this atom to the end of the tuple set, because
                    //we will later create the atoms by shifting right the previous
                    //atoms (sigh)
                    newGuardTuple.Add(moving);

                    set.Remove(moving);

                }

                //if we couldn't generating a new atom [guard,guard,guard|] for this particular
                //guard, then that is okay - we go ahead to look at other guard and hope to find
                //groups of guards that we can consolidate
                if (!failure) {
                    continue;
                }

                //the guards that we had included in making this atom, we must be sure never
                //to use elsewhere, since doing so would create spurious atoms we don't want
                blackList.AddRange(foundElems);
                guardedCmds.Add(newGuardTuple);
            }

            //sanity check to make sure all elements of original dictionary are handled
            //OR they are not instrumentable at all
            if (blackList.Count != Guards.Count)
                findExplanations(guardedCmds, Guards.FindAll(delegate(GuardParam p) { return !blackList.Contains(p); }));

            return guardedCmds;
        }


        private void findExplanations(List<EqList<T>> guardedCmds, Set<GuardParam> set) {
            bool expl = false;
            // Only combinations of between 2 and MAXSETS tuples are tried. With MAXSETS at 2 that
            // means pairs only, so if fewer than two distinct tuples were built, every candidate
            // is skipped and the exception is thrown.
            for (int i = 2; i <= MAXSETS; i++) {

                List<Set<GuardParam>> allposexplcover = new List<Set<GuardParam>>();
                // Each of the i positions can draw from all tuples, so every ordered i-combination
                // is generated.
                AllPossibleEnumerator<EqList<T>> allposcovergens = new AllPossibleEnumerator<EqList<T>>(getEnumSet(guardedCmds, i));
                foreach (List<EqList<T>> tuple in allposcovergens) {
                    // Combining a tuple with itself is skipped, so only different tuples are
                    // crossed.
                    if (containsDuplicate(tuple))
                        continue;
                    allposexplcover.Add(findExplainedSubset(set, tuple));
                }

                foreach (var explainedSubset in allposexplcover) {
                    // The leftover guards count as explained only if one combination covers every
                    // one of them. Partly covering several combinations is not enough.
                    if (explainedSubset.Equals(set)) {
                        expl = true;
                        break;
                    }
                }
                if (expl)
                    break;
            }
            if (!expl)
                throw new Exception("Cannot explain set by any means...");
        }

        bool containsDuplicate(List<EqList<T>> tuple) {
            Set<EqList<T>> check = new HybridSet<EqList<T>>();
            tuple.ForEach(delegate(EqList<T> l) { check.Add(l); });
            return !(check.Count == tuple.Count);
        }

        private Set<GuardParam> findExplainedSubset(Set<GuardParam> set, List<EqList<T>> tuple) {
            EqList<T> emptyList = new EqList<T>();
            Set<GuardParam> currSetInstance = new HybridSet<GuardParam>() { new GuardParam(emptyList, emptyList) };
            // Starts from the single empty guard so the cross product has one seed. Pairing lists
            // of lengths 2 and 3 yields up to 3*4=12 combined paths, which are then intersected
            // with the unexplained guards.
            Set<GuardParam> overApprox = createPaths(tuple, currSetInstance);
            // Keeps only the guards that both exist and arise as paths of this combination.
            return (set & overApprox);
        }

        private Set<GuardParam> createPaths(List<EqList<T>> tuple, Set<GuardParam> currSet) {
            if (tuple.Count == 0) {
                //bottom of recursion
                return currSet;
            } else {
                //the combination of the first element-set of the tuple with the currSet returned by the recursion
                Set<GuardParam> interimSet = new HybridSet<GuardParam>();
                //expanding every tuple element
                Set<GuardParam> tupleElemExpanded = expandSingle(tuple[0]);
                //cross-producting each result of expanding the tuple element with the currSet
                foreach (GuardParam tupleElem in tupleElemExpanded) {
                    foreach (GuardParam currSetElem in currSet) {
                        interimSet.Add(combine(currSetElem, tupleElem));
                    }
                }

                //the recursion
                return createPaths(tuple.GetRange(1, tuple.Count - 1), interimSet);
            }
        }

        private Set<GuardParam> expandSingle(EqList<T> eqList) {
            Set<GuardParam> outSet = new HybridSet<GuardParam>();
            for (int i = 0; i < eqList.Count + 1; i++) {
                // Step i gives the i-th path through the list: element i-1 holds and every later
                // element fails. For [a,b,c] this yields [|a,b,c], [a|b,c], [b|c] and [c|], which
                // is Count+1 paths.
                outSet.Add(new GuardParam(i == 0 ? new EqList<T>() : new EqList<T>() { eqList[i - 1] }, new EqList<T>(eqList.GetRange(i, eqList.Count - i))));
            }
            return outSet;
        }

        private GuardParam combine(GuardParam currSetElem, GuardParam tupleElem) {
            EqList<T> combinedPos = new EqList<T>(currSetElem.Pos);
            EqList<T> combinedNeg = new EqList<T>(currSetElem.Neg);
            combinedPos.AddRange(tupleElem.Pos);
            combinedNeg.AddRange(tupleElem.Neg);
            return new GuardParam(combinedPos, combinedNeg);
        }

        private List<R[]> getEnumSet<R>(List<R> enumElems, int r) {
            List<R[]> output = new List<R[]>();
            for (int i = 0; i < r; i++) {
                output.Add(enumElems.ToArray());
            }
            return output;
        }

        private GuardParam findWithHammingDistOne(Set<T> candidate, List<GuardParam> blackList) {
            GuardParam foundParam = null;
            foreach (GuardParam otherParam in Guards) {
                if (blackList.Contains(otherParam))
                    continue;
                // they have to be of the same size, going from 2 to 2
                if (otherParam.Pos.Count + otherParam.Neg.Count != candidate.Count)
                    continue;
                //they have to have one element different, which we find by removing
                //all the negative elements, and comparing the resulting candidate set
                //to the positive element of the other guard.
                Set<T> shouldBeEqual = candidate - new HybridSet<T>(otherParam.Neg);
                // The partner must differ by exactly one atom, which it holds as its single
                // positive. Example: candidate {a,b,c} pairs with [c|a,b].
                if (shouldBeEqual.Count == 1 &&
                    shouldBeEqual.Equals(new HybridSet<T>(otherParam.Pos))) {

                    if (foundParam == null)
                        foundParam = otherParam;
                    else
                        //we've found this problem - some atom could be allowing lesser atoms to unfold
                        //into spurious atoms, which is a problem - like the SE1/SE2 example in MExpl
                        //in which case we drop SE's completely
                        return null;
                }
            }
            return foundParam;
        }

        internal void Sanitize() {
            // recompute the ACC based on the current contents of guards,
            // must be followed by a call to GetGuards
            recomputeACC();
        }
    }
}
