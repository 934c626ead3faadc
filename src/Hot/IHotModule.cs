/*
 * A module gets the host on Load; Unload returns string pairs.
 */
using System.Collections.Generic;

namespace Belvodex.Hot
{
    public interface IHotModule
    {
        void Load(HotHost host);
        Dictionary<string, string> Unload();
    }
}
