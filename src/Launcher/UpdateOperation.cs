using System;

namespace Launcher
{
    /// <summary>
    /// One file of the content check: downloaded from Source when Update is set, removed when
    /// Delete is set. Local and Directory are relative to the engine or media folder.
    /// </summary>
    class UpdateOperation
    {
        public Boolean Update = false;
        public Boolean Delete = false;
        public String Local;
        public String Directory;
        public String Source;
        public Boolean IsEngineFile = false;
    }
}
