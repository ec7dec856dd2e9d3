/*
 * Contract for components that perform an operation and reverse it.
 */
using Smis.Common;

namespace Smis.Server.Service
{
    public interface IBusinessComponent
    {
        Result Execute(string zmlm, string id, params object[] obj);
        Result Unexecute(string zmlm, string id, params object[] obj);
    }
}
