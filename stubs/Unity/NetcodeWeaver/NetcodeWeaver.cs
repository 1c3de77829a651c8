// Stand-in for the RPC code generation of Unity's Netcode build step: rewrites each [Rpc] method of a
// NetworkBehaviour in a compiled assembly so that calling it sends its arguments to its targets.
// The method's body moves to a new private method "<Name>__body" with the same parameters; the method
// itself then boxes its arguments and calls NetworkBehaviour.__SendRpc(this, handle of the body, args),
// which serializes them, sends them and runs the body wherever the call lands (see NetworkBehaviour).
// A woven assembly carries a marker type, so running the tool on it again changes nothing.
// Usage: NetcodeWeaver <assembly.dll> [<file listing the referenced assemblies, one path a line>]
#if NETCODE_WEAVER
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class NetcodeWeaver
{
    private const string MarkerName = "<NetcodeWeaver>Woven";
    private const string NetworkBehaviourName = "Unity.Netcode.NetworkBehaviour";
    private const string RpcAttributeName = "Unity.Netcode.RpcAttribute";
    private const string SendRpcName = "__SendRpc";

    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: NetcodeWeaver <assembly.dll> [<references file>]");
            return 2;
        }
        try
        {
            return Weave(args[0], args.Length > 1 ? args[1] : null);
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("NetcodeWeaver: error NW0000: " + e);
            return 1;
        }
    }

    private static int Weave(string path, string referencesFile)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        if (referencesFile != null)
        {
            foreach (var dir in File.ReadAllLines(referencesFile).Where(l => l.Trim().Length > 0).Select(l => Path.GetDirectoryName(l.Trim())).Distinct())
            {
                resolver.AddSearchDirectory(dir);
            }
        }

        string pdb = Path.ChangeExtension(path, ".pdb");
        bool symbols = File.Exists(pdb);
        var reading = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
        if (symbols) reading.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));

        using var module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), reading);
        if (module.Types.Any(t => t.Name == MarkerName))
        {
            Console.WriteLine("NetcodeWeaver: " + Path.GetFileName(path) + " is already woven.");
            return 0;
        }

        int woven = 0, errors = 0;
        foreach (var type in module.GetTypes().ToList())
        {
            foreach (var method in type.Methods.Where(IsRpc).ToList())
            {
                string problem = Check(type, method, out var sendRpc);
                if (problem != null)
                {
                    Console.Error.WriteLine("NetcodeWeaver: error NW0001: " + type.FullName + "." + method.Name + ": " + problem);
                    errors++;
                    continue;
                }
                WeaveMethod(module, type, method, sendRpc);
                woven++;
            }
        }
        if (errors > 0) return 1;

        module.Types.Add(new TypeDefinition("", MarkerName, TypeAttributes.NotPublic | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object));
        module.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine("NetcodeWeaver: " + Path.GetFileName(path) + ": " + woven + " RPC method(s) woven.");
        return 0;
    }

    private static bool IsRpc(MethodDefinition method) => method.CustomAttributes.Any(a => a.AttributeType.FullName == RpcAttributeName);

    /// <summary>Why the method cannot be an RPC (null when it can), and the send entry it will call.</summary>
    private static string Check(TypeDefinition type, MethodDefinition method, out MethodDefinition sendRpc)
    {
        sendRpc = null;
        TypeDefinition networkBehaviour = null;
        for (var t = type.BaseType; t != null; t = t.Resolve()?.BaseType)
        {
            if (t.FullName == NetworkBehaviourName)
            {
                networkBehaviour = t.Resolve();
                break;
            }
        }
        if (networkBehaviour == null) return "an [Rpc] method must be declared by a NetworkBehaviour.";
        sendRpc = networkBehaviour.Methods.FirstOrDefault(m => m.Name == SendRpcName && m.IsStatic);
        if (sendRpc == null) return "the Netcode stand-in has no " + SendRpcName + ".";
        if (method.IsStatic) return "an RPC cannot be static.";
        if (method.IsAbstract || !method.HasBody) return "an RPC needs a body.";
        if (method.HasGenericParameters || type.HasGenericParameters) return "generic RPCs are not supported.";
        if (method.ReturnType.MetadataType != MetadataType.Void) return "an RPC must return void.";
        if (method.Parameters.Any(p => p.IsOut)) return "an RPC cannot have out parameters.";
        return null;
    }

    private static void WeaveMethod(ModuleDefinition module, TypeDefinition type, MethodDefinition method, MethodDefinition sendRpc)
    {
        // The body's new home: same parameters, same code, same debug information.
        var body = new MethodDefinition("<" + method.Name + ">__body", MethodAttributes.Private | MethodAttributes.HideBySig, method.ReturnType)
        {
            ImplAttributes = method.ImplAttributes,
        };
        foreach (var p in method.Parameters)
        {
            body.Parameters.Add(new ParameterDefinition(p.Name, p.Attributes & ~(ParameterAttributes.Optional | ParameterAttributes.HasDefault), p.ParameterType));
        }
        type.Methods.Add(body);

        var debug = method.DebugInformation;
        var points = debug.HasSequencePoints ? debug.SequencePoints.ToList() : new List<SequencePoint>();
        var scope = debug.Scope;
        var custom = debug.HasCustomDebugInformations ? debug.CustomDebugInformations.ToList() : new List<CustomDebugInformation>();

        var old = method.Body;
        var moved = body.Body;
        moved.InitLocals = old.InitLocals;
        moved.MaxStackSize = old.MaxStackSize;
        foreach (var v in old.Variables) moved.Variables.Add(v);
        foreach (var instruction in old.Instructions)
        {
            if (instruction.Operand is ParameterDefinition p)
            {
                instruction.Operand = p == old.ThisParameter ? moved.ThisParameter : body.Parameters[p.Index];
            }
            moved.Instructions.Add(instruction);
        }
        foreach (var handler in old.ExceptionHandlers) moved.ExceptionHandlers.Add(handler);

        debug.SequencePoints.Clear();
        debug.Scope = null;
        debug.CustomDebugInformations.Clear();
        foreach (var point in points) body.DebugInformation.SequencePoints.Add(point);
        body.DebugInformation.Scope = scope;
        foreach (var c in custom) body.DebugInformation.CustomDebugInformations.Add(c);

        // The method's new code: __SendRpc(this, ldtoken body, new object[] { args... }).
        method.Body = new MethodBody(method);
        var il = method.Body.GetILProcessor();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldtoken, body);
        il.Emit(OpCodes.Ldc_I4, method.Parameters.Count);
        il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
        for (int i = 0; i < method.Parameters.Count; i++)
        {
            var p = method.Parameters[i];
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Ldc_I4, i);
            il.Emit(OpCodes.Ldarg, p);
            var valueType = p.ParameterType;
            if (valueType is ByReferenceType byRef)
            {
                valueType = byRef.ElementType;
                il.Emit(OpCodes.Ldobj, valueType);
            }
            if (valueType.IsValueType || valueType.IsGenericParameter) il.Emit(OpCodes.Box, valueType);
            il.Emit(OpCodes.Stelem_Ref);
        }
        il.Emit(OpCodes.Call, module.ImportReference(sendRpc));
        il.Emit(OpCodes.Ret);
    }
}
#endif
