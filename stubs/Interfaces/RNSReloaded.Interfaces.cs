// Stand-in for the RNSReloaded.Interfaces package (the API of the mod that reads the GameMaker game),
// which no registry serves: only the members that the mod calls.
using System.Runtime.InteropServices;
using RNSReloaded.Interfaces.Structs;

namespace RNSReloaded.Interfaces
{
    public unsafe delegate RValue* ScriptDelegate(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv);

    public unsafe interface IRNSReloaded
    {
        event Action OnReady;
        IUtils utils { get; }
        CInstance* GetGlobalInstance();
        RValue* FindValue(CInstance* instance, string name);
        RValue* ArrayGetEntry(RValue* array, int index);
        /// <returns>The text of a string value, else null.</returns>
        string? GetString(RValue* value);
        int ScriptFindId(string name);
        CScript* GetScriptData(int index);
    }

    public unsafe interface IUtils
    {
        double RValueToDouble(RValue* value);
    }
}

namespace RNSReloaded.Interfaces.Structs
{
    public struct CInstance { }

    public enum RValueType { Real, String, Array, Undefined, Object, Int32, Int64, Bool }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct RValue
    {
        [FieldOffset(0)] public double Real;
        [FieldOffset(0)] public int Int32;
        [FieldOffset(0)] public long Int64;
        [FieldOffset(0)] public CInstance* Object;
        /// <summary>The data of a string or an array.</summary>
        [FieldOffset(0)] public void* Pointer;
        [FieldOffset(12)] public RValueType Type;
    }

    public unsafe struct CScript
    {
        public CScriptRef* Functions;
    }

    public struct CScriptRef
    {
        public nint Function;
    }
}
