// Stand-in for Microsoft.JScript (VsaEngine.CreateEngine, Eval.JScriptEvaluate), which Debian's Mono
// lacks. Only the members ExpertMath calls; the script runs in Jint and its value comes back as
// JScript prints it (an array as "a,b").
using Jint;
using Jint.Runtime;

namespace Microsoft.JScript.Vsa
{
    public class VsaEngine
    {
        internal readonly Engine Engine = new Engine();

        public static VsaEngine CreateEngine()
        {
            return new VsaEngine();
        }

        public void Close()
        {
            Engine.Dispose();
        }
    }
}

namespace Microsoft.JScript
{
    public static class Eval
    {
        public static object JScriptEvaluate(string source, Vsa.VsaEngine engine)
        {
            return TypeConverter.ToString(engine.Engine.Evaluate(source));
        }
    }
}
