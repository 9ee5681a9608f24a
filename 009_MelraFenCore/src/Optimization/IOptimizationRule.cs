/*
 * A rule inspects SQL text with its plan tree and yields zero or more hints.
 */
using MelraFen.Core.Models;
using MelraFen.Core.RelationalAlgebra;
using System.Collections.Generic;

namespace MelraFen.Core.Optimization {
    public interface IOptimizationRule {
        IEnumerable<OptimizationHint> Evaluate(string sql, ExecutionPlanTree plan);
    }
}
