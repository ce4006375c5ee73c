// Stand-in for HarmonyX, the Harmony that BepInEx ships: the HarmonyLib names the mods call, handing the patching to Lib.Harmony.
extern alias LibHarmony;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Lib = LibHarmony::HarmonyLib;

namespace HarmonyLib
{
    /// <summary>
    /// Only three kinds here; HarmonyLib's MethodType also has Constructor and StaticConstructor,
    /// which no patch can target in this stub.
    /// </summary>
    public enum MethodType { Normal, Getter, Setter }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class HarmonyPatch : Attribute
    {
        public Type declaringType;
        public string methodName;
        public MethodType methodType;
        public Type[] argumentTypes;

        public HarmonyPatch(Type declaringType) => this.declaringType = declaringType;
        public HarmonyPatch(string methodName) => this.methodName = methodName;
        public HarmonyPatch(Type declaringType, string methodName) : this(declaringType) => this.methodName = methodName;
        public HarmonyPatch(Type declaringType, string methodName, MethodType methodType) : this(declaringType, methodName) => this.methodType = methodType;
        public HarmonyPatch(Type declaringType, string methodName, params Type[] argumentTypes) : this(declaringType, methodName) => this.argumentTypes = argumentTypes;
    }

    [AttributeUsage(AttributeTargets.Method)] public class HarmonyPrefix : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class HarmonyPostfix : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class HarmonyTranspiler : Attribute { }
    [AttributeUsage(AttributeTargets.Method)] public class HarmonyFinalizer : Attribute { }

    /// <summary>
    /// Unlike HarmonyLib's Harmony, this class has no public Patch or Unpatch methods, so patches
    /// are applied only through PatchAll and CreateAndPatchAll and this class removes none.
    /// </summary>
    public class Harmony
    {
        private static readonly Dictionary<MethodBase, List<MethodInfo>> transpilers = new Dictionary<MethodBase, List<MethodInfo>>();
        private readonly Lib.Harmony harmony;

        public Harmony(string id) => harmony = new Lib.Harmony(id);

        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
        {
            Harmony instance = new Harmony(harmonyInstanceId ?? $"harmony-auto-{Guid.NewGuid()}");
            instance.PatchAll(type);
            return instance;
        }

        public void PatchAll(Type type)
        {
            List<HarmonyPatch> classAttributes = type.GetCustomAttributes<HarmonyPatch>().ToList();
            foreach (MethodInfo method in type.GetMethods(AccessTools.all | BindingFlags.DeclaredOnly))
            {
                List<HarmonyPatch> attributes = method.GetCustomAttributes<HarmonyPatch>().ToList();
                if (attributes.Count == 0) continue;
                List<HarmonyPatch> targets = attributes.Where(a => a.declaringType != null && a.methodName != null).ToList();
                if (targets.Count == 0)
                {
                    // A type-only and a name-only attribute (on the method or its class) combine into one target.
                    List<HarmonyPatch> all = classAttributes.Concat(attributes).ToList();
                    targets.Add(new HarmonyPatch(all.Select(a => a.declaringType).LastOrDefault(t => t != null), all.Select(a => a.methodName).LastOrDefault(n => n != null))
                    {
                        methodType = all.Select(a => a.methodType).LastOrDefault(m => m != MethodType.Normal),
                        argumentTypes = all.Select(a => a.argumentTypes).LastOrDefault(t => t != null),
                    });
                }
                foreach (HarmonyPatch target in targets) Patch(FindOriginal(target), method);
            }
        }

        private void Patch(MethodBase original, MethodInfo method)
        {
            Lib.HarmonyMethod patch = new Lib.HarmonyMethod(method);
            if (method.IsDefined(typeof(HarmonyTranspiler)))
            {
                // One adapter a method runs its transpilers in turn; a method whose patches were all undone starts a new list.
                MethodInfo adapter = typeof(Harmony).GetMethod(nameof(TranspilerAdapter), AccessTools.all);
                bool adapterOn = Lib.Harmony.GetPatchInfo(original)?.Transpilers.Any(p => p.PatchMethod == adapter) == true;
                if (!adapterOn) transpilers[original] = new List<MethodInfo>();
                transpilers[original].Add(method);
                harmony.Patch(original, transpiler: adapterOn ? null : new Lib.HarmonyMethod(adapter));
                return;
            }
            harmony.Patch(original,
                prefix: method.IsDefined(typeof(HarmonyPrefix)) ? patch : null,
                postfix: method.IsDefined(typeof(HarmonyPostfix)) ? patch : null,
                finalizer: method.IsDefined(typeof(HarmonyFinalizer)) ? patch : null);
        }

        private static MethodBase FindOriginal(HarmonyPatch target)
        {
            Type type = target.declaringType ?? throw new ArgumentException($"Patch target {target.methodName} has no type");
            MethodBase original = target.methodType switch
            {
                MethodType.Getter => (Lib.AccessTools.DeclaredProperty(type, target.methodName) ?? Lib.AccessTools.Property(type, target.methodName))?.GetGetMethod(true),
                MethodType.Setter => (Lib.AccessTools.DeclaredProperty(type, target.methodName) ?? Lib.AccessTools.Property(type, target.methodName))?.GetSetMethod(true),
                _ => Lib.AccessTools.DeclaredMethod(type, target.methodName, target.argumentTypes) ?? Lib.AccessTools.Method(type, target.methodName, target.argumentTypes),
            };
            return original ?? throw new MissingMethodException(type.FullName, target.methodName);
        }

        // Lib.Harmony calls this one transpiler; it runs the mod's own transpilers over the stand-in's CodeInstructions.
        private static IEnumerable<Lib.CodeInstruction> TranspilerAdapter(IEnumerable<Lib.CodeInstruction> instructions, MethodBase original)
        {
            IEnumerable<CodeInstruction> current = instructions.Select(i => new CodeInstruction(i.opcode, i.operand) { labels = i.labels, blocks = i.blocks });
            foreach (MethodInfo transpiler in transpilers[original])
                current = (IEnumerable<CodeInstruction>)transpiler.Invoke(null, new object[] { current.ToList() });
            return current.Select(i => new Lib.CodeInstruction(i.opcode, i.operand) { labels = i.labels, blocks = (List<Lib.ExceptionBlock>)i.blocks ?? new List<Lib.ExceptionBlock>() }).ToList();
        }
    }

    public class CodeInstruction
    {
        public OpCode opcode;
        public object operand;
        public List<Label> labels = new List<Label>();
        /// <summary>
        /// An untyped internal field here; HarmonyLib's CodeInstruction has a public blocks list of
        /// ExceptionBlock, so mods cannot read or change exception blocks.
        /// </summary>
        internal object blocks;

        public CodeInstruction(OpCode opcode, object operand = null)
        {
            this.opcode = opcode;
            this.operand = operand;
        }
    }

    public static class AccessTools
    {
        public const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.GetField | BindingFlags.SetField | BindingFlags.GetProperty | BindingFlags.SetProperty;

        public static FieldInfo Field(Type type, string name) => Lib.AccessTools.Field(type, name);
        /// <summary>
        /// Takes only a type and a name; HarmonyLib's AccessTools.Method also takes optional
        /// parameter types and generic arguments to pick an overload.
        /// </summary>
        public static MethodInfo Method(Type type, string name) => Lib.AccessTools.Method(type, name);
    }
}
