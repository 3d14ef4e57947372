// Stand-in for a GameMaker game running the RNSReloaded mod: the global instance and its variables, held
// in unmanaged memory (never freed) so that the mod's pointers stay valid, and scripts whose bodies are
// real function pointers. Every script that is asked for exists, and its body returns true.
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using RNSReloaded.Interfaces;
using RNSReloaded.Interfaces.Structs;

namespace Host;

public unsafe class Game : IRNSReloaded, IUtils
{
    private const int SCRIPT_ID_OFFSET = 100000;
    private readonly Hooks hooks;
    private readonly Dictionary<nint, Dictionary<string, nint>> instances = new();
    // Each script keeps a delegate of its own, so that it has a function pointer of its own.
    private readonly List<(string Name, ScriptDelegate Body, nint Data)> scripts = new();
    private readonly CInstance* global;

    public Game(Hooks hooks)
    {
        this.hooks = hooks;
        global = NewInstance(new JsonObject());
    }

    public event Action? OnReady;

    public IUtils utils => this;

    public void RaiseReady() => OnReady?.Invoke();

    /// <summary>
    /// Sets the globals of a JSON object. A JSON number becomes an int32, an int64 where it is too big
    /// for that, or a real where it has a fraction or an exponent; an object becomes an instance, null undefined.
    /// </summary>
    public void Set(string globals)
    {
        foreach (var (name, value) in JsonNode.Parse(globals)!.AsObject()) { Write(FindValue(global, name), value); }
    }

    /// <summary>Runs a script as the game calls it: through the detour of a hook on its address, if any.</summary>
    /// <returns>Whether the call reached a detour, and whether the script's return value came back.</returns>
    public (bool Detoured, bool Returned) Run(string name, params JsonNode?[] args)
    {
        nint address = GetScriptData(ScriptFindId(name) - SCRIPT_ID_OFFSET)->Functions->Function;
        nint target = hooks.Route(address);
        RValue* values = stackalloc RValue[args.Length];
        RValue** argv = stackalloc RValue*[args.Length];
        for (int i = 0; i < args.Length; i++) { argv[i] = Write(values + i, args[i]); }
        RValue returnValue = new() { Type = RValueType.Undefined };
        RValue* returned = Marshal.GetDelegateForFunctionPointer<ScriptDelegate>(target)(global, global, &returnValue, args.Length, argv);
        return (target != address, returned->Type == RValueType.Bool);
    }

    public CInstance* GetGlobalInstance() => global;

    /// <returns>The variable, made undefined where the instance lacks it.</returns>
    public RValue* FindValue(CInstance* instance, string name)
    {
        var variables = instances[(nint)instance];
        if (!variables.TryGetValue(name, out nint value)) { variables[name] = value = (nint)Write(NewValue(), null); }
        return (RValue*)value;
    }

    /// <returns>The entry, or null for an index outside the array or a value that is no array.</returns>
    public RValue* ArrayGetEntry(RValue* array, int index)
    {
        if (array == null || array->Type != RValueType.Array) { return null; }
        // The length is kept in the slot before the first entry.
        RValue* entries = (RValue*)array->Pointer;
        return index >= 0 && index < entries->Int64 ? entries + 1 + index : null;
    }

    public string? GetString(RValue* value) =>
        value != null && value->Type == RValueType.String ? Marshal.PtrToStringUTF8((nint)value->Pointer) : null;

    public double RValueToDouble(RValue* value) => value->Type switch
    {
        RValueType.Real or RValueType.Bool => value->Real,
        RValueType.Int32 => value->Int32,
        RValueType.Int64 => value->Int64,
        _ => 0,
    };

    public int ScriptFindId(string name)
    {
        int index = scripts.FindIndex(script => script.Name == name);
        if (index < 0)
        {
            ScriptDelegate body = ScriptBody;
            var script = (CScript*)NativeMemory.AllocZeroed((nuint)sizeof(CScript));
            script->Functions = (CScriptRef*)NativeMemory.AllocZeroed((nuint)sizeof(CScriptRef));
            script->Functions->Function = Marshal.GetFunctionPointerForDelegate(body);
            scripts.Add((name, body, (nint)script));
            index = scripts.Count - 1;
        }
        return index + SCRIPT_ID_OFFSET;
    }

    public CScript* GetScriptData(int index) => (CScript*)scripts[index].Data;

    private RValue* ScriptBody(CInstance* self, CInstance* other, RValue* returnValue, int argc, RValue** argv)
    {
        *returnValue = new RValue { Type = RValueType.Bool, Real = 1 };
        return returnValue;
    }

    private static RValue* NewValue() => (RValue*)NativeMemory.AllocZeroed((nuint)sizeof(RValue));

    private CInstance* NewInstance(JsonObject variables)
    {
        var instance = (CInstance*)NativeMemory.AllocZeroed(1);
        instances[(nint)instance] = variables.ToDictionary(variable => variable.Key, variable => (nint)Write(NewValue(), variable.Value));
        return instance;
    }

    private RValue* Write(RValue* slot, JsonNode? value)
    {
        *slot = value switch
        {
            null => new RValue { Type = RValueType.Undefined },
            JsonObject variables => new RValue { Type = RValueType.Object, Object = NewInstance(variables) },
            JsonArray array => new RValue { Type = RValueType.Array, Pointer = NewArray(array) },
            _ => value.GetValueKind() switch
            {
                JsonValueKind.String => new RValue { Type = RValueType.String, Pointer = (void*)Marshal.StringToCoTaskMemUTF8((string)value!) },
                JsonValueKind.True or JsonValueKind.False => new RValue { Type = RValueType.Bool, Real = (bool)value ? 1 : 0 },
                _ when value.AsValue().TryGetValue(out int int32) => new RValue { Type = RValueType.Int32, Int32 = int32 },
                _ when value.AsValue().TryGetValue(out long int64) => new RValue { Type = RValueType.Int64, Int64 = int64 },
                _ => new RValue { Type = RValueType.Real, Real = (double)value },
            },
        };
        return slot;
    }

    private RValue* NewArray(JsonArray array)
    {
        var entries = (RValue*)NativeMemory.AllocZeroed((nuint)(array.Count + 1), (nuint)sizeof(RValue));
        entries->Int64 = array.Count;
        for (int i = 0; i < array.Count; i++) { Write(entries + 1 + i, array[i]); }
        return entries;
    }
}
