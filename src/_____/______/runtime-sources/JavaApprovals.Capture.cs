using System;

namespace SYRONEX
{
    static partial class JavaApprovals
    {
        static Snapshot Capture(Engine e, bool preflight) { throw new NotImplementedException(); }
    }
}
