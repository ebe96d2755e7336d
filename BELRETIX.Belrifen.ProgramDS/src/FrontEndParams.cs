/*
 * Compile-time settings shared by the front end: the prioritization choice, output switches,
 * reserved names for marker statements and parameters, prefixes for hole and index variables, and
 * default filter expressions built from those prefixes. Because these are const, their values are
 * copied into every assembly that uses them, so changing one means rebuilding those assemblies.
 */
using System;

namespace BELRETIX.Belrifen.ProgramDS
{
    public class FrontEndParams
    {
        /// <summary>
        /// Order in which the programs are prioritized
        /// </summary>
        public enum PrioritizationStrategy { Best = 0, Worst=1, Random=2 }

        /// <summary>
        /// Fixed at compile time, so choosing another ordering means editing this value.
        /// </summary>
        public const PrioritizationStrategy Priotization = PrioritizationStrategy.Best;
        /// <summary>
        /// Do we want the programs to print statistics
        /// </summary>
        public const bool PrintStatistics = true;
        public const bool PrintMessages = false;

        public const string StmtBndName = "_BOUND";
        public const string StmtClockName = "_PARAS_CLOCK";
        public const string StmtOutAssertName = "_PARAS_OUTASSERT";
        public const string StmtInName = "_PARAS_IN";
        public const string StmtOutName = "_PARAS_OUT";
        public const string StmtTrSysName = "_PARAS_TS";
        public const string StmtAssertName = "_PARAS_ASSERT";
        public const string StmtAssumeName = "_PARAS_ASSUME";
        public const string StmtUnknownName = "_PARAS_UNKNOWN";
        public const string StmtNonDetName = "_PARAS_NONDET";
        public const string StmtGuardName = "_PARAS_GUARD";
        public const string MAGICBEGINNING = "PROCBEGIN";

        public const string PARAS_PARAM_FRONTEND_NAME = "paras_params";
        public const string PARAS_PARAM_PROCNAME = "_paras_params";

        /// <summary>
        /// The default filters below negate these prefixes literally, e.g. "!_hole_", so renaming a
        /// prefix means changing those strings as well.
        /// </summary>
        public const string VariableHolePrefix = "_hole_";
        public const string IndexHolePrefix = "_index_";

        public const string DefaultRegexp = @".*";
        public const string DefaultNotHoleRegexp = @"!_hole_";
        public const string DefaultNotIndexRegexp = @"!_index_";
        public const string DefaultNotHoleAndIndexRegexp = @"!_hole_ && !_index_";

        public const string SkipInvariantAnnot = "_SKIP_INV";
        public const string IsITEPredicate = "ite";
        public const string IsLOOPPredicate = "loop";
        public const int ConstructedCnstr = -42;

        public const string ConditionalNOPMarker = "Conditional Marker";
        public const string UnknownConditionalNOPMarker = "Unknown Conditional Follows";
    }
}
