/*
 * Holds what is known about one unknown: its invariant sketch after conversion by
 * LIAHeapDom.mapExprArraysToTheoremProverArrays, its type, its creed, and a list of per-node
 * templates filled through Add. Each template records a node, a polarity, a string and an element.
 */
using System;
using System.Collections.Generic;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.QuantifiedDomain
{
    public class UnknownInfo
    {
        public class Template
        {
            public TopologyNode n;
            public Polarity p;
            public CDomElem t;
            public string regexp;
        }

        private CompositeDomain sketch;
        private List<Template> facts;
        private UnknownType type;
        private UnknownCreed creed;

        public CompositeDomain InvariantTemplate
        {
            get { return sketch; }
        }

        public List<Template> Templates
        {
            get { return facts; }
        }

        public UnknownType Type
        {
            get { return type; }
        }

        public UnknownCreed Creed
        {
            get { return creed; }
        }

        public UnknownInfo(CompositeDomain invSketch, UnknownType type, UnknownCreed creed)
        {
            facts = new List<Template>();
            // The sketch must be a LIAHeapDom. Any other domain leaves the cast null, and the call
            // then throws NullReferenceException.
            sketch = (invSketch as LIAHeapDom).mapExprArraysToTheoremProverArrays();
            this.type = type;
            this.creed = creed;
        }

        /// <summary>
        /// Appends without checking for duplicates, so templates stay in call order.
        /// </summary>
        public void Add(TopologyNode n, Polarity p, string regexp, CDomElem e)
        {
            Template tmp = new Template();
            tmp.n = n;
            tmp.p = p;
            tmp.t = e;
            tmp.regexp = regexp;
            facts.Add(tmp);
        }
    }
}
