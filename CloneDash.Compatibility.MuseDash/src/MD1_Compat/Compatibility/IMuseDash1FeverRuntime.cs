/*
 * Lifecycle contract for a fever runtime: initialize, activate, cancel, reset, think and render.
 */
namespace CloneDash.MD1_Compat.Compatibility;

public interface IMuseDash1FeverRuntime
{
    void Initialize();
    void Activate();
    void Cancel();
    void Reset();
    void Think();
    void Render();
}
