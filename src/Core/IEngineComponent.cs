/*
 * An engine component exposes inlet and outlet ports, turns an inlet gas state into a result, and
 * appends validation messages to a shared list.
 */
using System.Collections.Generic;

namespace GaldeRo.Core
{
    /// <summary>发动机组件：带进出口端口，能求解并校验自身。</summary>
    public interface IEngineComponent
    {
        string ComponentId { get; }
        ComponentKind Kind { get; }
        IList<ComponentPort> InletPorts { get; }
        IList<ComponentPort> OutletPorts { get; }

        ComponentResult Solve(GasState inlet, SolverContext ctx);
        void Validate(EngineDesignData d, List<string> errors);
    }
}
