/*
 * Holds shared core types: an empty context class, a base class keeping an optional context, an
 * attribute carrying doc text, and a Log facade forwarding messages and their template values to
 * Serilog's static logger.
 */
using System;

namespace IZ.Core.Contexts {
    public class IZContext;
}

namespace IZ.Core.Data {
    public abstract class TransientObject(IZ.Core.Contexts.IZContext? context) {
        public IZ.Core.Contexts.IZContext? Context => context;
    }
}

namespace IZ.Core.Data.Attributes {
    public class ApiDocsAttribute(string text) : Attribute {
        public string Text => text;
    }
}

namespace IZ.Core.Utils {
    public static class Log {
        public static void Information(string template, params object?[] values) => Serilog.Log.Information(template, values);
        public static void Warning(string template, params object?[] values) => Serilog.Log.Warning(template, values);
        public static void Error(Exception ex, string template, params object?[] values) => Serilog.Log.Error(ex, template, values);
    }
}
