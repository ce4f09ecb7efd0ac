/*
 * Makes a Unity object addressable over the network by a numeric view ID. It registers with
 * MultiplayerHandler when a nonzero ID is set or the component is enabled, and unregisters when
 * the ID changes or the object is destroyed. On Awake it builds two reflection caches: the
 * observed components that define OnNetworkSerializeView, and a name-keyed map of NetworkRpc
 * methods on child MonoBehaviours. Outgoing RPCs and ownership changes become JObject messages
 * sent to the server, while ExecuteRPC runs incoming calls by choosing methods by argument count
 * and type. RunSerializeWrite and RunSerializeRead exchange one array per observed component by
 * list index, so sender and receiver need the same ObservedComponents order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using UnityEngine;
using TallaFen.TS.Gameplay;

namespace TallaFen.TS.Multiplayer
{
    [DisallowMultipleComponent]
    public class NetworkView : MultiplayerBehaviour
    {
        /// <summary>
        /// Backing field for viewID. Zero means unassigned: both the setter and OnEnable skip
        /// registration for it.
        /// </summary>
        [SerializeField] private int _viewID;
        /// <summary>
        /// Player ID of the owner. Negative values get their own branch in isMine and
        /// isSerializationOwner.
        /// </summary>
        public int ownerId;
        public byte group;
        /// <summary>
        /// Set to true by TransferOwnership(int) as soon as a transfer is sent.
        /// </summary>
        public bool OwnerShipWasTransfered;
        public OwnershipOption ownershipTransfer;
        /// <summary>
        /// Order matters: entry i of the array written by RunSerializeWrite is read back into entry
        /// i of the receiver's list.
        /// </summary>
        public List<Component> ObservedComponents;
        public int instantiationId;
        private object[] _instantiationData;
        /// <summary>
        /// Maps a method name to every (method, component) pair marked NetworkRpc; overloads and
        /// same-named methods on different components share one list.
        /// </summary>
        private Dictionary<string, List<(MethodInfo method, MonoBehaviour target)>> _rpcCache;

        /// <summary>
        /// Shared by all views and keyed by concrete type. It also stores null for types without
        /// the method, so the reflection lookup runs once per type.
        /// </summary>
        private static readonly Dictionary<Type, MethodInfo> _serializeMethodCache = new Dictionary<Type, MethodInfo>();

        /// <summary>
        /// Returns the instance OnNetworkSerializeView method of any visibility, or null. A null
        /// component returns null without touching the cache.
        /// </summary>
        private static MethodInfo GetOnPhotonSerializeViewMethod(Component comp)
        {
            if (comp == null)
                return null;
            var type = comp.GetType();
            if (_serializeMethodCache.TryGetValue(type, out var cached))
                return cached;
            var method = type.GetMethod("OnNetworkSerializeView", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            _serializeMethodCache[type] = method; // null stored — we still cache the negative result
            return method;
        }

        public object[] instantiationData { get => _instantiationData; set => _instantiationData = value; }
        /// <summary>
        /// Stored in an int that defaults to -1 and cast to short on read, so for example 40000
        /// reads back as -25536.
        /// </summary>
        public short prefix { get => (short)prefixBackup; set => prefixBackup = value; }

        public int prefixBackup = -1;
        public ViewSynchronization synchronization = ViewSynchronization.UnreliableOnChange;
        public OnSerializeTransform onSerializeTransformOption = OnSerializeTransform.PositionAndRotation;
        public OnSerializeRigidBody onSerializeRigidBodyOption = OnSerializeRigidBody.All;
        public int viewID
        {
            get => _viewID;
            // Unregisters only when a nonzero ID is replaced by a different value. Reassigning the
            // same nonzero ID calls RegisterView again, and setting 0 unregisters and registers
            // nothing.
            set
            {
                if (_viewID != 0 && _viewID != value)
                    MultiplayerHandler.UnregisterView(this);

                _viewID = value;

                if(value != 0)
                    MultiplayerHandler.RegisterView(this);
            }
        }

        public int ViewID { get => viewID; set => viewID = value; }

        /// <summary>
        /// True when CreatorActorNr is 0, which happens for any non-negative viewID below
        /// MAX_VIEW_IDS.
        /// </summary>
        public bool isSceneView => CreatorActorNr == 0;

        // Owner player — null if our cached ownerId doesn't map to any live player (e.g. Actor
        // departed the room and the slot is empty). Downstream behaviour (`isMine`,
        // `isSerializationOwner`) explicitly handles the null case by upgrading MasterClient
        // to serializer, so a stale `ownerId` doesn't leave the view permanently unbroadcastable.
        public MultiplayerPlayer owner => MultiplayerNetwork.FindPlayer(ownerId);

        public int OwnerActorNr => ownerId;
        /// <summary>
        /// A null owner counts as not active, so a departed owner and an inactive one are treated
        /// alike.
        /// </summary>
        public bool isOwnerActive => owner is { IsInactive: false };
        /// <summary>
        /// Integer division: with a MAX_VIEW_IDS of 1000, viewID 2005 gives creator 2 and viewID
        /// 999 gives 0 (a scene view).
        /// </summary>
        public int CreatorActorNr => viewID / MultiplayerNetwork.MAX_VIEW_IDS;

        // Local player is serializer when they own the view, otherwise MasterClient if owner missing/inactive
        public bool isMine
        {
            // Checks run in order: no local player gives false; a matching owner gives true; a
            // negative owner gives false with no master fallback; otherwise the master client
            // takes over when the owner is missing or inactive.
            get
            {
                if (MultiplayerNetwork.player == null)
                    return false;
                if (ownerId == MultiplayerNetwork.player.ID) return true;
                if (ownerId < 0) return false;
                return !isOwnerActive && MultiplayerNetwork.isMasterClient;
            }
        }

        /// <summary>
        /// True when the local device should write transform/object state to its multiplayer stream.
        /// Prefer server ownership; when there is no live authoritative owner, MasterClient continues serializing.
        /// </summary>
        public bool isSerializationOwner
        {
            // Differs from isMine only for a negative ownerId. There the master client serializes
            // unless BotNavSync reports that ID as a server bot actor.
            get
            {
                if (MultiplayerNetwork.player == null)
                    return false;

                if (ownerId == MultiplayerNetwork.player.ID)
                    return true;

                if (ownerId < 0)
                    return !BotNavSync.IsServerBotActor(ownerId) && MultiplayerNetwork.isMasterClient;

                return !isOwnerActive && MultiplayerNetwork.isMasterClient;
            }
        }

        public bool IsMine => isMine;

        /// <summary>
        /// The RPC cache is built once here. Behaviours added to children later are only seen after
        /// RefreshRpcMonoBehaviourCache or the cache-miss path in ExecuteRPC.
        /// </summary>
        private void Awake()
        {
            if (ObservedComponents == null)
                ObservedComponents = new List<Component>();

            RebuildObservedComponentsIfNeeded();
            BuildRPCCache();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Registers views whose ID was already set before enabling, such as one serialized in
            // the scene. Zero IDs are skipped.
            if (_viewID != 0)
                MultiplayerHandler.RegisterView(this);

            // Runs again on each enable. After a valid list exists it returns early, once the null
            // pass and the first serializable entry are found.
            RebuildObservedComponentsIfNeeded();
        }

        /// <summary>
        /// Fixes common mistakes where the transform component is added but not listed in ObservedComponents.
        /// Replaces wrong foreign components when missing OnNetworkSerializeView.
        /// </summary>
        public void RebuildObservedComponentsIfNeeded()
        {
            // Rebuilds only when no listed component defines OnNetworkSerializeView. A list with
            // at least one valid entry is kept as-is, including any entries without the method.
            if (ObservedComponents == null)
                ObservedComponents = new List<Component>();

            // Remove nulls
            for (int i = ObservedComponents.Count - 1; i >= 0; i--)
            {
                if (ObservedComponents[i] == null)
                    ObservedComponents.RemoveAt(i);
            }

            // If any observed component has serialize, keep existing list (user may be correct)
            bool anyValid = false;
            // Only the first serialize-capable entry is needed to keep the list, so the loop stops
            // there.
            for (int i = 0; i < ObservedComponents.Count; i++)
            {
                var c = ObservedComponents[i];
                if (c == null) continue;
                if (GetOnPhotonSerializeViewMethod(c) != null)
                {
                    anyValid = true;
                    break;
                }
            }

            if (anyValid)
                return;

            // Rebuild: NetworkTransformView first, then other serialize-capable components
            ObservedComponents.Clear();

            // NetworkTransformView goes first even if it lacks the serialize method. The Contains
            // check in the loop below stops it from being added twice.
            var marker = GetComponent<NetworkTransformView>();
            if (marker != null && !ObservedComponents.Contains(marker))
                ObservedComponents.Add(marker);

            // Scans only this GameObject, not its children, in component order; that order becomes
            // the serialization index order.
            var all = GetComponents<MonoBehaviour>();
            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                // Skips the view itself so it never observes its own stream.
                if (c == null || c is NetworkView)
                    continue;
                // Skip animator views by type name
                if (c.GetType().Name.IndexOf("PhotonAnimator", StringComparison.Ordinal) >= 0)
                    continue;
                // Components without the serialize method are not observed.
                if (GetOnPhotonSerializeViewMethod(c) == null)
                    continue;
                if (ObservedComponents.Contains(c))
                    continue;
                ObservedComponents.Add(c);
            }
        }

        /// <summary>
        /// Unregisters on destroy whatever the current ID is, including 0.
        /// </summary>
        private void OnDestroy() => MultiplayerHandler.UnregisterView(this);

        /// <summary>
        /// Public re-scan for when RPC-bearing behaviours are added to or removed from the
        /// hierarchy after Awake.
        /// </summary>
        public void RefreshRpcMonoBehaviourCache() => BuildRPCCache();

        private void BuildRPCCache()
        {
            _rpcCache = new Dictionary<string, List<(MethodInfo, MonoBehaviour)>>();
            // Includes inactive children and this GameObject's own components. Every NetworkRpc
            // method on them of any visibility is collected.
            var behaviours = GetComponentsInChildren<MonoBehaviour>(true);

            foreach (var comp in behaviours)
            {
                // Excludes this view, so its own methods never become RPC targets.
                if (comp == null || comp == this) continue;

                var methods = comp.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (var method in methods)
                {
                    if (method.GetCustomAttribute<NetworkRpc>() != null)
                    {
                        // Grouping by plain name means overloads compete in ExecuteRPC, where each
                        // one whose signature fits is invoked.
                        if (!_rpcCache.TryGetValue(method.Name, out var list))
                        {
                            list = new List<(MethodInfo, MonoBehaviour)>();
                            _rpcCache[method.Name] = list;
                        }
                        list.Add((method, comp));
                    }
                }
            }
        }
        
        // =====================================================================
        //  RPC SYSTEM
        // =====================================================================

        private static void AddBombRoundToRpc(JObject rpcMsg)
        {
            // The bmRound field is added only in bomb game mode with a BombManager present;
            // otherwise the message has no such field.
            if (GameManager.instance != null && GameManager.instance.IsBombGameMode() && BombManager.Instance != null)
                rpcMsg["bmRound"] = BombManager.Instance.ServerRound;
        }

        /// <summary>Invoke an RPC method on this NetworkView across network.</summary>
        public void RPC(string methodName, NetworkTargets target, params object[] parameters)
        {
            // Execute locally if targeting an environment we are currently in (unless strictly ViaServer)
            bool executeLocally = target == NetworkTargets.All ||
                                  target == NetworkTargets.AllBuffered ||
                                  target == NetworkTargets.AllViaServer ||
                                  target == NetworkTargets.AllBufferedViaServer ||
                                  (target == NetworkTargets.MasterClient && MultiplayerNetwork.player != null && MultiplayerNetwork.player.IsMasterClient);

            // The All variants, and MasterClient when the local player is master, run here at once
            // with the local player as sender. The message is still sent to the server afterwards,
            // and Others targets never run locally.
            if (executeLocally)
            {
                ExecuteRPC(methodName, parameters, MultiplayerNetwork.player);
            }

            // Only these three targets set buffered; every other target sends false.
            bool buffered = target == NetworkTargets.AllBuffered || 
                            target == NetworkTargets.OthersBuffered || 
                            target == NetworkTargets.AllBufferedViaServer;
                              
            var rpcMsg = new JObject
            {
                ["type"] = "gn_rpc",
                ["viewId"] = viewID,
                ["method"] = methodName,
                ["target"] = target.ToString(),
                ["buffered"] = buffered
            };

            // Sender ID is 0 when there is no local player.
            rpcMsg["senderId"] = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.ID : 0;
            rpcMsg["params"] = SerializeRPCParams(parameters);
            AddBombRoundToRpc(rpcMsg);

            // Always: route through server — server relays to recipients per target
            MultiplayerNetwork.SendToServer(rpcMsg);
        }

        /// <summary>Invoke an RPC method targeting a specific player's perspective.</summary>
        public void RPC(string methodName, MultiplayerPlayer targetPlayer, params object[] parameters)
        {
            // A local target runs only locally and sends nothing. A null target skips this branch
            // and goes to the server with targetPlayerId 0.
            if (targetPlayer != null && targetPlayer.IsLocal)
            {
                ExecuteRPC(methodName, parameters, MultiplayerNetwork.player);
                return;
            }

            var rpcMsg = new JObject
            {
                // Do NOT send as buffered for player specific targets - the server will just ignore it and we'll spam
                ["type"] = "gn_rpc",
                ["viewId"] = viewID,
                ["method"] = methodName,
                ["target"] = "Player",
                ["targetPlayerId"] = targetPlayer != null ? targetPlayer.ID : 0
            };

            rpcMsg["senderId"] = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.ID : 0;
            rpcMsg["params"] = SerializeRPCParams(parameters);
            AddBombRoundToRpc(rpcMsg);

            // Always: route through server — server forwards only to the target player
            MultiplayerNetwork.SendToServer(rpcMsg);
        }
        
        /// <summary>
        /// Forwards to the RPC overload with the same method name, target and parameters.
        /// </summary>
        public void RpcSecure(string methodName, NetworkTargets target, bool encrypt, params object[] parameters)
        {
            RPC(methodName, target, parameters);
        }

        /// <summary>
        /// Forwards to the player-targeted RPC overload with the same arguments.
        /// </summary>
        public void RpcSecure(string methodName, MultiplayerPlayer targetPlayer, bool encrypt, params object[] parameters)
        {
            RPC(methodName, targetPlayer, parameters);
        }

        // Throttle keyed by method and object name so a 20fps RPC loop doesn't drown the console.
        private static readonly Dictionary<string, float> _rpcErrorLogThrottle = new Dictionary<string, float>();

        /// <summary>
        /// Logs at most once per key every 2 seconds of unscaled time. The static map gains one
        /// entry per distinct key and keeps it.
        /// </summary>
        private static void LogRpcErrorThrottled(string key, string message)
        {
            float now = Time.unscaledTime;
            if (_rpcErrorLogThrottle.TryGetValue(key, out float last) && (now - last) < 2f)
                return;
            _rpcErrorLogThrottle[key] = now;
            Debug.LogError(message);
        }

        /// <summary>Execute an RPC method on local NetworkView instance (supports any param types)</summary>
        internal void ExecuteRPC(string methodName, object[] parameters, MultiplayerPlayer sender)
        {
            // Builds the cache lazily in case an RPC arrives before Awake has run.
            if (_rpcCache == null)
                BuildRPCCache();

            if (_rpcCache.TryGetValue(methodName, out var targets))
            {
                int matchCount = 0;
                int candidateCount = 0;
                // Null parameters are treated as an empty argument list.
                var args = parameters ?? Array.Empty<object>();
                
                foreach (var (method, target) in targets)
                {
                    if (target == null) continue;
                    
                    var methodParams = method.GetParameters();
                    // Check if last parameter is NetworkMessageInfo — typeof equality is cheaper than AssignableFrom
                    bool hasMsgInfo = methodParams.Length > 0 && methodParams[methodParams.Length - 1].ParameterType == typeof(NetworkMessageInfo);
                    int expectedArgs = hasMsgInfo ? methodParams.Length - 1 : methodParams.Length;
                    
                    // Overload: single parameter that is an array type — pass entire args array as that param.
                    // Used when expectedArgs==0 but the RPC sender Invoke(methodName, packet.Data) — hand back raw
                    // args[] so handlers can pack/unpack arbitrary counts in MonoBehaviours (e.g. default targets).
                    if (methodParams.Length == 1 && methodParams[0].ParameterType.IsArray)
                    {
                        candidateCount++;
                        matchCount++;
                        try { method.Invoke(target, new object[] { args }); }
                        catch (Exception ex)
                        {
                            LogRpcErrorThrottled(
                                methodName + "@" + gameObject.name,
                                $"[NetworkView] RPC error '{methodName}' on {gameObject.name}: {ex.Message}" +
                                (ex.InnerException != null ? $"\n{ex.InnerException.Message}" : ""));
                        }
                        continue;
                    }

                    // For example, a method (int, NetworkMessageInfo) expects 1 argument, so args
                    // [5] is a candidate while args [5, 6] is skipped without being counted.
                    if (args.Length == expectedArgs)
                    {
                        candidateCount++;
                        // Strict type matching
                        if (CanMatchTypes(methodParams, args, expectedArgs))
                        {
                            // Invoke involves boxing anyway, so allocation of object[] is unavoidable here
                            var invokeArgs = new object[methodParams.Length];
                            for (int i = 0; i < expectedArgs; i++)
                            {
                                // Converts JSON-decoded values to the declared type; for example a
                                // long 7 becomes int 7 for an int parameter.
                                invokeArgs[i] = ConvertParam(args[i], methodParams[i].ParameterType);
                            }
                            
                            // The info carries the sender passed in, the current time and this
                            // view; it fills the slot left after the expected arguments.
                            if (hasMsgInfo)
                            {
                                // Time.timeAsDouble each RPC — avoid new double boxes from repeated Time.time reads
                                invokeArgs[methodParams.Length - 1] = new NetworkMessageInfo(sender, Time.timeAsDouble, this);
                            }
                            
                            try 
                            { 
                                // Counted before Invoke, so a method that throws still counts as a
                                // match and does not trigger the no-match log.
                                matchCount++;
                                method.Invoke(target, invokeArgs); 
                            }
                            catch (Exception ex) 
                            {
                                LogRpcErrorThrottled(
                                    methodName + "@" + gameObject.name,
                                    $"[NetworkView] RPC error '{methodName}' on {gameObject.name}: {ex.Message}" +
                                    (ex.InnerException != null ? $"\n{ex.InnerException.Message}" : ""));
                            }
                        }
                    }
                }

                // Tells apart no method with the right argument count (candidateCount 0) from
                // candidates that all failed the type check.
                if (matchCount == 0)
                {
                    if (candidateCount == 0)
                    {
                        LogRpcErrorThrottled(
                            methodName + "@nosig@" + gameObject.name,
                            $"[NetworkView] RPC '{methodName}' found but no matching signature on '{gameObject.name}' for {args.Length} args.");
                    }
                    else
                    {
                        // Keep a low-noise trace to diagnose type-mismatch drops (e.g. int vs string)
                        LogRpcErrorThrottled(
                            methodName + "@noargs@" + gameObject.name,
                            $"[NetworkView] RPC '{methodName}' on '{gameObject.name}' had {candidateCount} candidate(s), none matched arg types.");
                    }
                }
                else if (matchCount > 1)
                {
                    // Every matching method has already been invoked by this point; this only
                    // reports it.
                    LogRpcErrorThrottled(
                        methodName + "@multi@" + gameObject.name,
                        $"[NetworkView] RPC '{methodName}' on '{gameObject.name}' matched {matchCount} methods. Expected exactly 1.");
                }
            }
            else
            {
                // On a miss the cache is rebuilt once. The retry runs only if the name is now
                // present, so it cannot recurse again through this branch; otherwise the call is
                // dropped after the warning.
                Debug.LogWarning($"[NetworkView] RPC '{methodName}' not found on {gameObject.name}. Rebuilding cache...");
                BuildRPCCache();
                if (_rpcCache.ContainsKey(methodName))
                {
                    ExecuteRPC(methodName, parameters, sender);
                }
            }
        }

        /// <summary>
        /// Accepts an argument list when each value is null for a reference or Nullable type, is
        /// assignable, is an enum's underlying type, or converts to the parameter type. For
        /// example, "abc" for an int fails Convert, comes back as a string and is rejected.
        /// </summary>
        private bool CanMatchTypes(ParameterInfo[] methodParams, object[] args, int expectedArgs)
        {
            for (int i = 0; i < expectedArgs; i++)
            {
                var arg = args[i];
                var paramType = methodParams[i].ParameterType;

                if (arg == null)
                {
                    // Null cannot go to a non-nullable value type such as int, so the whole
                    // signature is rejected.
                    if (paramType.IsValueType && Nullable.GetUnderlyingType(paramType) == null)
                        return false;
                    continue;
                }

                var argType = arg.GetType();
                if (!paramType.IsAssignableFrom(argType))
                {
                    // For example, an int value fits an enum parameter whose underlying type is
                    // int and needs no trial conversion.
                    if (paramType.IsEnum && Enum.GetUnderlyingType(paramType).IsAssignableFrom(argType))
                        continue;

                    var target = ConvertParam(arg, paramType);
                    if (target == null && paramType.IsValueType && Nullable.GetUnderlyingType(paramType) == null)
                        return false;
                    // Enum parameters are exempt from the instance check here.
                    if (target != null && !paramType.IsInstanceOfType(target) && !paramType.IsEnum)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the value unchanged when it already fits, when no listed conversion applies, or
        /// when a conversion throws. CanMatchTypes rejects such leftovers before ExecuteRPC uses
        /// them.
        /// </summary>
        private object ConvertParam(object value, Type targetType)
        {
            if (value == null) return null;
            if (targetType.IsInstanceOfType(value)) return value;

            try
            {
                if (targetType == typeof(int)) return Convert.ToInt32(value);
                if (targetType == typeof(float)) return Convert.ToSingle(value);
                if (targetType == typeof(double)) return Convert.ToDouble(value);
                // Convert.ToBoolean accepts numbers (nonzero is true) and the strings "True" and
                // "False", ignoring case.
                if (targetType == typeof(bool)) return Convert.ToBoolean(value);
                if (targetType == typeof(string)) return value.ToString();
                if (targetType == typeof(byte)) return Convert.ToByte(value);
                if (targetType == typeof(long)) return Convert.ToInt64(value);
                if (targetType == typeof(short)) return Convert.ToInt16(value);
                // Enums are converted through Int32, so a value outside int range throws and falls
                // to the catch, which returns it unchanged.
                if (targetType.IsEnum) return Enum.ToObject(targetType, Convert.ToInt32(value));

                // Vector3-specific conversion (handled by stream normally, C#/Unity structs don't cast inherently)
                if (targetType == typeof(Vector3) && value is Vector3) return value;
                // Quaternion targets get the value back as-is; the later type check decides
                // whether it fits.
                if (targetType == typeof(Quaternion))
                {
                   return value;
                }
                
                return value;
            }
            catch
            {
                return value;
            }
        }

        // Reused args buffer for OnNetworkSerializeView — NetworkMessageInfo is fresh per component
        private readonly object[] _serializeInvokeArgs = new object[2];

        /// <summary>
        /// Produces one array per observed component, using empty arrays for null components or
        /// those without the method so indexes stay aligned. Returns null when no component wrote
        /// anything, and exceptions from a component propagate to the caller.
        /// </summary>
        internal JArray RunSerializeWrite()
        {
            if (ObservedComponents == null || ObservedComponents.Count == 0) return null;
            var allData = new JArray();
            bool anyActual = false;
            for (int i = 0; i < ObservedComponents.Count; i++)
            {
                var comp = ObservedComponents[i];
                if (comp == null) { allData.Add(new JArray()); continue; }

                // Each component gets a fresh stream, so one component's writes never mix into
                // another's array.
                var stream = new MultiplayerStream(true, null);
                var method = GetOnPhotonSerializeViewMethod(comp); // cached by Type
                if (method != null)
                {
                    // The local player is set as sender, since this view is writing its own state.
                    var synthInfo = new NetworkMessageInfo(MultiplayerNetwork.player, Time.timeAsDouble, this);
                    _serializeInvokeArgs[0] = stream;
                    _serializeInvokeArgs[1] = synthInfo;
                    method.Invoke(comp, _serializeInvokeArgs);
                }
                var arr = stream.ToJArray();
                // Tracks whether at least one component wrote data; all-empty output yields null
                // at the end.
                if (arr is { Count: > 0 }) anyActual = true;
                allData.Add(arr);
            }
            return allData.Count > 0 && anyActual ? allData : null;
        }

        /// <summary>
        /// Feeds entry i of the received array to observed component i, stopping at the shorter of
        /// the two lengths. Entries that are not arrays are read as empty streams.
        /// </summary>
        internal void RunSerializeRead(JArray allData, MultiplayerPlayer sender)
        {
            if (ObservedComponents == null || allData == null) return;
            for (int i = 0; i < ObservedComponents.Count && i < allData.Count; i++)
            {
                var comp = ObservedComponents[i];
                if (comp == null) continue;

                var stream = MultiplayerStream.FromJArray(allData[i] as JArray ?? new JArray());
                var method = GetOnPhotonSerializeViewMethod(comp); // cached
                if (method != null)
                {
                    var info = new NetworkMessageInfo(sender, Time.timeAsDouble, this);
                    // Each component's errors are caught and logged on their own, so one failing
                    // reader does not stop the rest.
                    try
                    {
                        _serializeInvokeArgs[0] = stream;
                        _serializeInvokeArgs[1] = info;
                        method.Invoke(comp, _serializeInvokeArgs);
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[NetworkView] SerializeRead error on {comp.GetType().Name}: {e.Message}"
                            + (e.InnerException != null ? $"\n  Inner: {e.InnerException.Message}\n{e.InnerException.StackTrace}" : ""));
                    }
                }
            }
        }

        // =====================================================================
        //  OWNERSHIP
        // =====================================================================

        public void RequestOwnership()
        {
            // Always route through server — server validates and broadcasts to everyone
            MultiplayerNetwork.SendToServer(new JObject
            {
                ["type"] = "gn_ownership_request",
                ["viewId"] = viewID,
                ["requesterId"] = MultiplayerNetwork.player != null ? MultiplayerNetwork.player.ID : 0
            });
        }

        /// <summary>
        /// A null player is ignored and nothing is sent.
        /// </summary>
        public void TransferOwnership(MultiplayerPlayer newOwner)
        {
            if (newOwner == null) return;
            TransferOwnership(newOwner.ID);
        }

        /// <summary>
        /// Sets the local owner at once, before the server replies, and then tells the server the
        /// new owner ID.
        /// </summary>
        public void TransferOwnership(int newOwnerId)
        {
            ownerId = newOwnerId;
            OwnerShipWasTransfered = true;

            // Always route through server for proper state management
            MultiplayerNetwork.SendToServer(new JObject
            {
                ["type"] = "gn_ownership_transfer",
                ["viewId"] = viewID,
                ["newOwnerId"] = newOwnerId
            });
        }

        /// <summary>
        /// Only records the new master's ID; a null argument leaves the previous value in place.
        /// </summary>
        public override void OnMasterClientSwitched(MultiplayerPlayer newMasterClient)
        {
            if (newMasterClient != null)
            {
                currentMasterID = newMasterClient.ID;
            }
        }

        // =====================================================================
        //  STATIC HELPERS
        // =====================================================================

        public static NetworkView Get(Component component) => component == null ? null : component.GetComponent<NetworkView>();
        /// <summary>
        /// Looks only on the given GameObject, not its parents or children.
        /// </summary>
        public static NetworkView Get(GameObject go) => go == null ? null : go.GetComponent<NetworkView>();

        /// <summary>
        /// Looks up the handler's registry, so only views currently registered under that ID are
        /// found.
        /// </summary>
        public static NetworkView Find(int viewID)
        {
            return MultiplayerHandler.FindView(viewID);
        }

        /// <summary>
        /// A null list becomes an empty array. Otherwise each value goes through
        /// MultiplayerStream.SerializeValue in order, and the receiver matches them by position.
        /// </summary>
        private JArray SerializeRPCParams(object[] parameters)
        {
            if (parameters == null) return new JArray();
            var arr = new JArray();
            foreach (var p in parameters)
                arr.Add(MultiplayerStream.SerializeValue(p));
            return arr;
        }

        public override string ToString()
        {
            // Shows the prefix as the short cast, the view ID, the object name or a fixed fallback
            // text, and whether isMine is true.
            return $"View ({prefix}){viewID} on {(gameObject != null ? gameObject.name : "%.%.%.%")} {(isMine ? "(local)" : "(remote)")}";
        }

        /// <summary>ID of MasterClient when last observed; -1 unknown.</summary>
        public int currentMasterID = -1;
    }
}
