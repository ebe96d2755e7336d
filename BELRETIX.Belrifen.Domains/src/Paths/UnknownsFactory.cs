using BELRETIX.Belrifen.ProgramDS;

namespace BELRETIX.Belrifen.Domains.Paths
{
    /// <summary>
    /// Hands out unversioned unknowns with fresh IDs (0, 1, ...), made by ExpressionFactory. IDs
    /// are shared by predicates and expressions, which share the factory's key "U{id}:[]".
    /// </summary>
    public class UnknownsFactory
    {
        private static UnknownsFactory instance = new UnknownsFactory();
        private int nextID = 0;

        public static UnknownsFactory GetInstance()
        {
            return instance;
        }

        public Expr GetNewUnknownPred()
        {
            lock (this) { return ExpressionFactory.GetInstance().GetUnknownPredicate(nextID++); }
        }

        public Expr GetNewUnknownExpr()
        {
            lock (this) { return ExpressionFactory.GetInstance().GetUnknownExpression(nextID++); }
        }
    }
}
