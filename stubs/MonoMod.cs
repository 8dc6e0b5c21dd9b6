// Stand-in for MonoMod's IL cursor, over a Lib.Harmony transpiler: only what the plugin calls.
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using CecilOpCode = Mono.Cecil.Cil.OpCode;

namespace MonoMod.Cil;

/// <summary>
/// Only After is defined; MonoMod's MoveType also has Before and AfterLabel.
/// </summary>
public enum MoveType { After }

public record ILLabel(Label Label);

public class ILContext
{
    public delegate void Manipulator(ILContext il);

    static Manipulator patching;

    public List<CodeInstruction> Instrs;
    public ILGenerator Generator;

    public static void Patch(MethodBase method, Manipulator manipulator)
    {
        patching = manipulator;
        new Harmony("IL").Patch(method, transpiler: new HarmonyMethod(typeof(ILContext), nameof(Transpiler)));
    }

    static List<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
    {
        var il = new ILContext { Instrs = instructions.ToList(), Generator = generator };
        patching(il);
        return il.Instrs;
    }
}

public class ILCursor(ILContext context)
{
    int index;
    bool afterLabels;

    /// <summary>
    /// Returns void and throws InvalidOperationException from First on no match, where MonoMod
    /// returns the cursor and throws KeyNotFoundException.
    /// </summary>
    public void GotoNext(MoveType moveType, params Func<CodeInstruction, bool>[] predicates)
    {
        int count = predicates.Length;
        index = Enumerable.Range(index, context.Instrs.Count - count - index + 1)
            .First(i => Enumerable.Range(0, count).All(k => predicates[k](context.Instrs[i + k]))) + count;
    }

    public ILLabel DefineLabel() => new(context.Generator.DefineLabel());

    public void MarkLabel(ILLabel label) => context.Instrs[index].labels.Add(label.Label);

    public void MoveAfterLabels() => afterLabels = true;

    public void Emit(CecilOpCode opCode) => Emit(Of(opCode), null);

    public void Emit(CecilOpCode opCode, ILLabel label) => Emit(Of(opCode), label.Label);

    static OpCode Of(CecilOpCode opCode) => (OpCode)typeof(OpCodes).GetField(opCode.Code.ToString()).GetValue(null);

    /// <summary>
    /// Emits only a call to the delegate's method and drops its Target, while MonoMod's
    /// EmitDelegate also keeps the delegate's target.
    /// </summary>
    public void EmitDelegate<T>(T callback) where T : Delegate => Emit(OpCodes.Call, callback.Method);

    void Emit(OpCode opCode, object operand)
    {
        var instruction = new CodeInstruction(opCode, operand);
        if (afterLabels)
            instruction.MoveLabelsFrom(context.Instrs[index]);
        afterLabels = false;
        context.Instrs.Insert(index++, instruction);
    }
}

public static class ILPatternMatchingExt
{
    public static bool MatchLdarg(this CodeInstruction instr, int index) => instr.IsLdarg(index);
    public static bool MatchLdnull(this CodeInstruction instr) => instr.opcode == OpCodes.Ldnull;
    public static bool MatchStfld(this CodeInstruction instr, FieldInfo field) => instr.Is(OpCodes.Stfld, field);
    public static bool MatchLdfld(this CodeInstruction instr, FieldInfo field) => instr.Is(OpCodes.Ldfld, field);
    public static bool MatchCallvirt(this CodeInstruction instr, MethodBase method) => instr.Is(OpCodes.Callvirt, method);
    public static bool MatchCall(this CodeInstruction instr, MethodBase method) => instr.Is(OpCodes.Call, method);
    public static bool MatchLdloc(this CodeInstruction instr, int index) => instr.IsLdloc() && instr.LocalIndex() == index;
    public static bool MatchBrfalse(this CodeInstruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Brfalse, OpCodes.Brfalse_S, out label);
    public static bool MatchBlt(this CodeInstruction instr, out ILLabel label) => MatchBranch(instr, OpCodes.Blt, OpCodes.Blt_S, out label);

    static bool MatchBranch(CodeInstruction instr, OpCode longForm, OpCode shortForm, out ILLabel label)
    {
        label = instr.opcode == longForm || instr.opcode == shortForm ? new ILLabel((Label)instr.operand) : null;
        return label != null;
    }
}
