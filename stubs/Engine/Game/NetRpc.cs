// Stand-in for the game's routed calls (ZRoutedRpc and its method holders); the game is the host, written from the mod's callers only.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
    /// <summary>The parameter types after the sender.</summary>
    public Type[] ParameterTypes => GetType().GetGenericArguments();
    protected static T Arg<T>(ZPackage pkg) => (T)ZRoutedRpc.ReadArg(typeof(T), pkg);
}
public class RoutedMethod : RoutedMethodBase
{
    readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender);
}
public class RoutedMethod<T> : RoutedMethodBase
{
    readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender, Arg<T>(pkg));
}
public class RoutedMethod<T, U> : RoutedMethodBase
{
    readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) { var a = Arg<T>(pkg); var b = Arg<U>(pkg); m_action(sender, a, b); }
}
public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) { var a = Arg<T>(pkg); var b = Arg<U>(pkg); var c = Arg<V>(pkg); m_action(sender, a, b, c); }
}
public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    readonly Action<long, T, U, V, B> m_action;
    public RoutedMethod(Action<long, T, U, V, B> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) { var a = Arg<T>(pkg); var b = Arg<U>(pkg); var c = Arg<V>(pkg); var d = Arg<B>(pkg); m_action(sender, a, b, c, d); }
}
public class RoutedMethod<T, U, V, B, K> : RoutedMethodBase
{
    readonly Action<long, T, U, V, B, K> m_action;
    public RoutedMethod(Action<long, T, U, V, B, K> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) { var a = Arg<T>(pkg); var b = Arg<U>(pkg); var c = Arg<V>(pkg); var d = Arg<B>(pkg); var e = Arg<K>(pkg); m_action(sender, a, b, c, d, e); }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;

    public class RoutedRPCData
    {
        public long m_msgID, m_senderPeerID, m_targetPeerID;
        public ZDOID m_targetZDO;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_msgID); pkg.Write(m_senderPeerID); pkg.Write(m_targetPeerID);
            pkg.Write(m_targetZDO); pkg.Write(m_methodHash); pkg.Write(m_parameters);
        }
        public void Deserialize(ZPackage pkg)
        {
            m_msgID = pkg.ReadLong(); m_senderPeerID = pkg.ReadLong(); m_targetPeerID = pkg.ReadLong();
            m_targetZDO = pkg.ReadZDOID(); m_methodHash = pkg.ReadInt(); m_parameters = pkg.ReadPackage();
        }
    }

    /// <summary>Host-facing record of a call that left this machine for another peer (or every peer).</summary>
    public class SentCall
    {
        public long Sender, Target;
        public ZDOID TargetZDO;
        public string Method;
        public object[] Args;
        public float Time;
        public override string ToString() =>
            $"{Method}({string.Join(", ", Array.ConvertAll(Args ?? Array.Empty<object>(), a => a?.ToString() ?? "null"))}) to {(Target == Everybody ? "everybody" : Target.ToString())}{(TargetZDO.IsNone() ? "" : $" on {TargetZDO}")}";
    }

    public readonly bool m_server;
    public long m_id;
    long m_rpcMsgID = 1;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new();
    public readonly List<ZNetPeer> m_peers = new();
    /// <summary>Calls sent to other peers, oldest first (the last MaxSent are kept).</summary>
    public readonly List<SentCall> m_sent = new();
    public const int MaxSent = 10000;
    public Action<long> m_onNewPeer;

    public ZRoutedRpc(bool server) { m_server = server; instance = this; }
    public void SetUID(long uid) => m_id = uid;

    public void AddPeer(ZNetPeer peer)
    {
        if (!m_peers.Contains(peer)) m_peers.Add(peer);
        m_onNewPeer?.Invoke(peer.m_uid);
    }
    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B, K>(f);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    /// <summary>A call to this machine (or everybody) runs here through RPC_RoutedRPC; one for another peer is recorded in m_sent.</summary>
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var data = Pack(m_id, targetPeerID, targetZDO, methodName, parameters);
        bool other = targetPeerID != m_id && (targetPeerID != Everybody || m_peers.Count > 0);
        // Nothing goes over a network in this stub. The call is only recorded, where the game
        // would send it to the target peer, or to every peer for an everybody call.
        if (other) Record(m_id, targetPeerID, targetZDO, methodName, parameters);
        if (targetPeerID == m_id || targetPeerID == Everybody) Deliver(data);
    }

    /// <summary>Host-facing: delivers a call to this machine as if the peer senderPeer had sent it.</summary>
    public void SendAs(long senderPeer, string methodName, params object[] parameters) => SendAs(senderPeer, ZDOID.None, methodName, parameters);
    public void SendAs(long senderPeer, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        int hash = methodName.GetStableHashCode();
        RoutedMethodBase f = null;
        if (targetZDO.IsNone()) m_functions.TryGetValue(hash, out f);
        else
        {
            var zdo = ZDOMan.instance?.GetZDO(targetZDO);
            var view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null) f = view.GetFunction(hash);
        }
        Deliver(Pack(senderPeer, m_id, targetZDO, methodName, Coerce(f, parameters)));
    }

    /// <summary>Host arguments made the types the handler reads (a long given for an int, and so on).</summary>
    static object[] Coerce(RoutedMethodBase f, object[] args)
    {
        var types = f?.ParameterTypes;
        if (types == null || args == null || types.Length != args.Length) return args;
        var fixedArgs = (object[])args.Clone();
        for (int i = 0; i < types.Length; i++)
            if (fixedArgs[i] != null && fixedArgs[i].GetType() != types[i] && fixedArgs[i] is IConvertible && typeof(IConvertible).IsAssignableFrom(types[i]))
                fixedArgs[i] = Convert.ChangeType(fixedArgs[i], types[i], System.Globalization.CultureInfo.InvariantCulture);
        return fixedArgs;
    }

    RoutedRPCData Pack(long sender, long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        var data = new RoutedRPCData { m_msgID = m_id + m_rpcMsgID++, m_senderPeerID = sender, m_targetPeerID = target, m_targetZDO = targetZDO, m_methodHash = methodName.GetStableHashCode() };
        Serialize(parameters, data.m_parameters);
        return data;
    }

    void Record(long sender, long target, ZDOID zdo, string method, object[] args)
    {
        m_sent.Add(new SentCall { Sender = sender, Target = target, TargetZDO = zdo, Method = method, Args = args, Time = UnityEngine.Time.time });
        if (m_sent.Count > MaxSent) m_sent.RemoveRange(0, m_sent.Count - MaxSent);
    }

    void Deliver(RoutedRPCData data)
    {
        var pkg = new ZPackage();
        data.Serialize(pkg);
        pkg.SetPos(0);
        RPC_RoutedRPC(pkg);
    }

    /// <summary>Every incoming routed call passes here.</summary>
    public void RPC_RoutedRPC(ZPackage pkg)
    {
        var data = new RoutedRPCData();
        data.Deserialize(pkg);
        // When the game's server gets a call meant for another peer, it passes the call on to that
        // peer, and it also passes an everybody call on to the other peers. This stub only records
        // a call for another peer, under its method hash with no arguments, and handles an
        // everybody call here without passing it on.
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody) HandleRoutedRPC(data);
        else if (m_server) Record(data.m_senderPeerID, data.m_targetPeerID, data.m_targetZDO, "#" + data.m_methodHash, Array.Empty<object>());
    }

    void HandleRoutedRPC(RoutedRPCData data)
    {
        data.m_parameters.SetPos(0);
        if (data.m_targetZDO.IsNone())
        {
            if (m_functions.TryGetValue(data.m_methodHash, out var f)) f.Invoke(data.m_senderPeerID, data.m_parameters);
            return;
        }
        var zdo = ZDOMan.instance?.GetZDO(data.m_targetZDO);
        if (zdo == null || ZNetScene.instance == null) return;
        var view = ZNetScene.instance.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(data);
    }

    // ---- parameters
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        if (parameters == null) return;
        foreach (var p in parameters) WriteArg(p, pkg);
    }

    public static void WriteArg(object p, ZPackage pkg)
    {
        switch (p)
        {
            case int v: pkg.Write(v); break;
            case uint v: pkg.Write(v); break;
            case long v: pkg.Write(v); break;
            case ulong v: pkg.Write(v); break;
            case float v: pkg.Write(v); break;
            case double v: pkg.Write(v); break;
            case bool v: pkg.Write(v); break;
            case byte v: pkg.Write(v); break;
            case string v: pkg.Write(v); break;
            case byte[] v: pkg.Write(v); break;
            case ZPackage v: pkg.Write(v); break;
            case Vector3 v: pkg.Write(v); break;
            case Quaternion v: pkg.Write(v); break;
            case ZDOID v: pkg.Write(v); break;
            case List<string> v: pkg.Write(v.Count); foreach (var s in v) pkg.Write(s); break;
            case string[] v: pkg.Write(v.Length); foreach (var s in v) pkg.Write(s); break;
            case null: throw new ArgumentNullException(nameof(p), "a routed call cannot carry null");
            default:
                var m = p.GetType().GetMethod("Serialize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null)
                    ?? throw new NotSupportedException($"a routed call cannot carry a {p.GetType().Name}");
                m.Invoke(p, new object[] { pkg });
                break;
        }
    }

    public static object ReadArg(Type t, ZPackage pkg)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(byte)) return pkg.ReadByte();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (t == typeof(ZDOID)) return pkg.ReadZDOID();
        if (t == typeof(List<string>) || t == typeof(string[]))
        {
            var list = new List<string>();
            for (int n = pkg.ReadInt(); n > 0; n--) list.Add(pkg.ReadString());
            return t == typeof(string[]) ? list.ToArray() : list;
        }
        var made = Activator.CreateInstance(t);
        var m = t.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage) }, null)
            ?? t.GetMethod("Deserialize", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(ZPackage).MakeByRefType() }, null)
            ?? throw new NotSupportedException($"a routed call cannot carry a {t.Name}");
        m.Invoke(made, new object[] { pkg });
        return made;
    }
}
