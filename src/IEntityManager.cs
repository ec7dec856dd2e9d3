/*
 * Contract for getting, saving, removing and finding entities, each addressed by two strings and
 * answered with a Result.
 */
using Smis.Common;

namespace Smis.Server.Service
{
    public interface IEntityManager
    {
        Result Get(string zmlm, string id, params object[] args);
        Result Save(string zmlm, string id, params object[] objs);
        Result Remove(string zmlm, string id, params object[] args);
        Result Find(string zmlm, string id, object[] objs);
    }
}
