using System;
using System.Collections.Generic;
using System.Linq;
using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// A solution with its tests (inputs along its paths) and anti-tests (inputs along none).
    /// ToString gives its own heading and ends with a newline.
    /// </summary>
    public class SolutionWithTest
    {
        private Solution solution;
        private Dictionary<string, Unknown> holes;
        public Solution Solution { get { return solution; } }
        public List<TestCase> Tests = new List<TestCase>();
        public List<TestCase> AntiTests = new List<TestCase>();

        public SolutionWithTest(Solution solution, Dictionary<string, Unknown> holes)
        {
            this.solution = solution;
            this.holes = holes;
        }

        public override string ToString()
        {
            IEnumerable<string> filled = holes.Keys.Where(h => solution.Map.Keys.Any(u => u.ID == holes[h].ID)).Select(h => "U" + holes[h].ID + " is " + h);
            return "Solution: " + solution + "\n\tHoles: " + string.Join(", ", filled) +
                "\n\tTests: " + list(Tests) + "\n\tAnti-tests: " + list(AntiTests) + "\n";
        }

        private static string list(List<TestCase> tests)
        {
            return tests.Count == 0 ? "(none)" : string.Join("\n\t       ", tests);
        }
    }
}
