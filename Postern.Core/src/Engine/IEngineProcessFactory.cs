/*
 * Creates engine processes from start info, behind an interface so that callers can be given
 * another implementation.
 */
namespace Postern.Core.Engine;

public interface IEngineProcessFactory
{
    public IEngineProcess Create(EngineStartInfo info);
}
