/*
 * Keeps team scores, player and room state, and per-message stream data for a multiplayer session,
 * and hands changes to MultiplayerNetwork to be shared. Team scores live in the room's custom
 * property table under two string keys, and the Team extension methods read, set and add to them
 * there. MultiplayerBehaviour registers with MultiplayerHandler while enabled and offers empty
 * virtual callbacks for subclasses to override. MultiplayerStream collects values in write mode or
 * hands back an array in read mode, and converts to and from a JArray in which each value is an
 * object with a type tag "t" and a payload "v". MultiplayerPlayer and Room hold local copies of
 * player and room properties, and their setters update that copy before passing the change to
 * MultiplayerNetwork.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ExitGames.Client.Photon;
using Newtonsoft.Json.Linq;

namespace TallaFen
{
    namespace TS
    {
        namespace Multiplayer
        {
            /// <summary>
            /// 提供预定义属性键的类，用于在多人游戏中管理团队得分。
            /// </summary>
            public class TeamPropertyKeys : MonoBehaviour
            {
                /// <summary>
                /// Room custom property keys for the two team scores. Every read and write in
                /// MultiplayerTeamsExtensions uses these constants, so changing one value would
                /// leave old entries under the old key unread.
                /// </summary>
                public const string TeamBlueScoreProp = "teambluescore";
                public const string TeamRedScoreProp = "teamredscore";
            }

            /// <summary>
            /// 为多人游戏提供团队得分管理的扩展方法。
            /// </summary>
            public static class MultiplayerTeamsExtensions
            {
                /// <summary>
                /// 在不发送到服务器的情况下更新本地得分显示（平滑 UI）。
                /// </summary>
                /// <param name="team">要应用得分的队伍。</param>
                /// <param name="newTeamScore">要设置的新队伍得分。</param>
                public static void ApplyTeamScoreLocal(this MultiplayerTeams.Team team, int newTeamScore)
                {
                    // Outside a room, or with no room object, the call does nothing and nothing is
                    // kept for later.
                    if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
                    {
                        return;
                    }

                    // Writes straight into the Hashtable returned by room.CustomProperties, so
                    // GetTeamScore sees the new value at once; nothing here sends it to other
                    // clients, which is why SetTeamScore follows this with a network call.
                    Hashtable cp = MultiplayerNetwork.room.CustomProperties;
                    // A null property table also makes the call do nothing.
                    if (cp == null)
                    {
                        return;
                    }

                    // Teams other than red and blue match neither branch and leave the table
                    // untouched.
                    if (team == MultiplayerTeams.Team.red)
                    {
                        cp[TeamPropertyKeys.TeamRedScoreProp] = newTeamScore;
                    }
                    else if (team == MultiplayerTeams.Team.blue)
                    {
                        cp[TeamPropertyKeys.TeamBlueScoreProp] = newTeamScore;
                    }
                }

                /// <summary>
                /// 设置房间的特定团队得分，确保 UI 即时反馈。
                /// </summary>
                /// <param name="team">要访问得分的队伍。</param>
                /// <param name="newTeamScore">要设置的新队伍得分。</param>
                public static void SetTeamScore(this MultiplayerTeams.Team team, int newTeamScore)
                {
                    // Checked here as well as inside ApplyTeamScoreLocal so that no network
                    // request is built outside a room.
                    if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
                    {
                        return;
                    }

                    // 立即更新本地缓存 → 杜绝任何视觉延迟
                    ApplyTeamScoreLocal(team, newTeamScore);

                    // A fresh one-entry table carries only the changed score, so other room
                    // properties are not resent; SetTeamScore(red, 5) sends just the red key with
                    // value 5.
                    Hashtable teamScoreProp = new Hashtable();
                    if (team == MultiplayerTeams.Team.red)
                    {
                        teamScoreProp.Add(TeamPropertyKeys.TeamRedScoreProp, newTeamScore);
                    }
                    else if (team == MultiplayerTeams.Team.blue)
                    {
                        teamScoreProp.Add(TeamPropertyKeys.TeamBlueScoreProp, newTeamScore);
                    }
                    else
                    {
                        // Any other team returns here after ApplyTeamScoreLocal has run, and for
                        // such a team that step changed nothing either, so local and remote state
                        // stay in step.
                        return;
                    }

                    // Uses MultiplayerNetwork.SetRoomProperties directly rather than
                    // room.SetCustomProperties, because the local copy was already written above.
                    MultiplayerNetwork.SetRoomProperties(teamScoreProp);
                }

                /// <summary>
                /// 为特定队伍添加得分并更新房间属性。
                /// </summary>
                /// <param name="team">要添加得分的队伍。</param>
                /// <param name="teamScoreToAdd">要添加到队伍得分的金额。</param>
                public static void AddTeamScore(this MultiplayerTeams.Team team, int teamScoreToAdd)
                {
                    if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
                    {
                        return;
                    }

                    // In a room flagged IsServerAuthoritativeTdmRoom this method returns before
                    // reading or writing anything, locally or remotely.
                    if (MultiplayerNetwork.IsServerAuthoritativeTdmRoom)
                    {
                        return;
                    }

                    if (team == MultiplayerTeams.Team.red)
                    {
                        // The new total is the locally seen score plus the increment: red at 7
                        // with teamScoreToAdd 3 writes 10, and a negative increment lowers the
                        // score the same way.
                        int currentScore = GetTeamScore(team);
                        currentScore += teamScoreToAdd;

                        Hashtable newProperty = new Hashtable();
                        newProperty[TeamPropertyKeys.TeamRedScoreProp] = currentScore;
                        // When room is a Room, its SetCustomProperties writes the local table
                        // first and then calls MultiplayerNetwork.SetRoomProperties, so this path
                        // updates both without calling ApplyTeamScoreLocal.
                        MultiplayerNetwork.room.SetCustomProperties(newProperty);
                    }

                    // A separate if rather than else-if, but a team value matches at most one
                    // branch, so at most one write happens; other teams match neither.
                    if (team == MultiplayerTeams.Team.blue)
                    {
                        int currentScore = GetTeamScore(team);
                        currentScore += teamScoreToAdd;

                        Hashtable newProperty = new Hashtable();
                        newProperty[TeamPropertyKeys.TeamBlueScoreProp] = currentScore;
                        MultiplayerNetwork.room.SetCustomProperties(newProperty);
                    }
                }

                /// <summary>
                /// 检索特定团队的当前得分。
                /// </summary>
                /// <param name="team">要访问得分的队伍。</param>
                /// <returns>队伍的当前得分。</returns>
                public static int GetTeamScore(this MultiplayerTeams.Team team)
                {
                    // Outside a room the score reads as 0, the same as a team that has no entry
                    // yet.
                    if (!MultiplayerNetwork.inRoom || MultiplayerNetwork.room == null)
                    {
                        return 0;
                    }

                    Hashtable cp = MultiplayerNetwork.room.CustomProperties;
                    if (cp == null)
                    {
                        return 0;
                    }

                    object val;
                    // TryGetValue reports a missing key as not found, so an unset team score falls
                    // through to the 0 below.
                    if (team == MultiplayerTeams.Team.red && cp.TryGetValue(TeamPropertyKeys.TeamRedScoreProp, out val))
                    {
                        // Convert.ToInt32 accepts any convertible number, so a score stored as
                        // long, byte or double reads back too, a double being rounded to the
                        // nearest even integer on ties (2.5 gives 2, 3.5 gives 4).
                        return System.Convert.ToInt32(val);
                    }
                    if (team == MultiplayerTeams.Team.blue && cp.TryGetValue(TeamPropertyKeys.TeamBlueScoreProp, out val))
                    {
                        return System.Convert.ToInt32(val);
                    }

                    return 0;
                }
            }

            /// <summary>
            /// 用于处理多人游戏事件和回调的基类。
            /// 继承自此类以实现多人游戏应用程序的事件处理功能。
            /// </summary>
            public class MultiplayerBehaviour : MonoBehaviour
            {
                /// <summary>
                /// Registration follows the component's enabled state, so an override of OnEnable
                /// must call this base method or the object is not registered with
                /// MultiplayerHandler.
                /// </summary>
                protected virtual void OnEnable()
                {
                    MultiplayerHandler.RegisterCallbackTarget(this);
                }

                /// <summary>
                /// Pairs with OnEnable; Unity also calls OnDisable before destroying a component,
                /// so an override must call base to keep it from staying registered.
                /// </summary>
                protected virtual void OnDisable()
                {
                    MultiplayerHandler.UnregisterCallbackTarget(this);
                }

                /// <summary>
                /// 网络连接成功时调用。
                /// </summary>
                public virtual void OnConnectedToServer() { }

                /// <summary>
                /// 离开房间时调用。
                /// </summary>
                public virtual void OnLeftRoom() { }

                /// <summary>
                /// 当房主切换时调用。
                /// </summary>
                /// <param name="newMasterClient">新的房主玩家</param>
                public virtual void OnMasterClientSwitched(MultiplayerPlayer newMasterClient) { }

                /// <summary>
                /// 创建房间失败时调用。
                /// </summary>
                /// <param name="codeAndMsg">包含错误代码和信息的数组</param>
                public virtual void OnCreateRoomFailed(object[] codeAndMsg) { }

                /// <summary>
                /// 加入房间失败时调用。
                /// </summary>
                /// <param name="codeAndMsg">包含错误代码和信息的数组</param>
                public virtual void OnJoinRoomFailed(object[] codeAndMsg) { }

                /// <summary>
                /// 房间创建完成时调用。
                /// </summary>
                public virtual void OnCreatedRoom() { }

                /// <summary>
                /// 加入游戏大厅时调用。
                /// </summary>
                public virtual void OnJoinedLobby() { }

                /// <summary>
                /// 与服务器断开连接时调用。
                /// </summary>
                public virtual void OnDisconnectedFromServer() { }

                /// <summary>
                /// 服务器连接失败时调用。
                /// </summary>
                /// <param name="cause">连接失败的原因</param>
                public virtual void OnConnectionFail(DisconnectCause cause) { }

                /// <summary>
                /// 收到房间列表更新时调用。
                /// </summary>
                public virtual void OnReceivedRoomListUpdate() { }

                /// <summary>
                /// 成功加入房间时调用。
                /// </summary>
                public virtual void OnJoinedRoom() { }

                /// <summary>
                /// 新玩家连接到房间时调用。
                /// </summary>
                /// <param name="newPlayer">新连接的玩家</param>
                public virtual void OnPlayerConnected(MultiplayerPlayer newPlayer) { }

                /// <summary>
                /// 有玩家断开连接时调用。
                /// </summary>
                /// <param name="otherPlayer">断开连接的玩家</param>
                public virtual void OnPlayerDisconnected(MultiplayerPlayer otherPlayer) { }

                /// <summary>
                /// 连接到主服务器时调用。
                /// </summary>
                public virtual void OnConnectedToMaster() { }

                /// <summary>
                /// 当房间属性发生更改时调用。
                /// </summary>
                /// <param name="propertiesThatChanged">已更改的房间属性哈希表</param>
                public virtual void OnRoomPropertiesChanged(Hashtable propertiesThatChanged) { }

                /// <summary>
                /// 当玩家属性发生更改时调用。
                /// </summary>
                /// <param name="playerAndUpdatedProps">包含玩家和更新属性的数组</param>
                public virtual void OnPlayerPropertiesChanged(object[] playerAndUpdatedProps) { }
            }

            /// <summary>
            /// 包含网络消息的详细信息。
            /// </summary>
            public struct NetworkMessageInfo
            {
                /// <summary>
                /// Milliseconds as a signed int; the timestamp property reads these bits as
                /// unsigned before dividing by 1000.
                /// </summary>
                private readonly int timeInt;  // 时间戳, 以毫秒为单位
                public readonly MultiplayerPlayer sender;  // 消息发送者
                public readonly NetworkView networkView;  // 相关的NetworkView

                /// <summary>
                /// 初始化 NetworkMessageInfo 的新实例。
                /// </summary>
                /// <param name="player">发送消息的玩家</param>
                /// <param name="timestamp">消息的时间戳 (秒.millisec)</param>
                /// <param name="view">相关的 NetworkView</param>
                public NetworkMessageInfo(MultiplayerPlayer player, double timestamp, NetworkView view)
                {
                    sender = player;
                    // Scales seconds to milliseconds and truncates toward zero: 12.3456 stores
                    // 12345, and timestamp later returns 12.345.
                    this.timeInt = (int)(timestamp * 1000.0);
                    this.networkView = view;
                }

                /// <summary>
                /// 获取消息发送的时间戳。
                /// </summary>
                public double timestamp => (uint)this.timeInt / 1000.0d;

                /// <summary>
                /// 返回 NetworkMessageInfo 的字符串表示。
                /// </summary>
                /// <returns>包含发送者和时间戳信息的格式化字符串</returns>
                public override string ToString()
                {
                    // The format places argument 1, the sender, before argument 0, the timestamp;
                    // since MultiplayerPlayer.ToString already adds single quotes, the sender
                    // shows as Sender=''Player_5''.
                    return string.Format("[NetworkMessageInfo: Sender='{1}' Senttime={0}]", this.timestamp, this.sender);
                }
            }

            /// <summary>
            /// 基于序列化数据的JArray实现，保持与原Photon兼容的API接口
            /// </summary>
            public class MultiplayerStream
            {
                /// <summary>
                /// 初始化 MultiplayerStream 的新实例。
                /// </summary>
                /// <param name="write">是否为写入模式</param>
                /// <param name="incomingData">传入的数据数组</param>
                public MultiplayerStream(bool write, object[] incomingData)
                {
                    this.write = write;
                    // Mode comes only from the write flag, and which buffer exists comes only from
                    // incomingData: null creates an empty write list of capacity 10, non-null
                    // becomes the read array, and the other buffer stays null.
                    if (incomingData == null)
                    {
                        this.writeData = new List<object>(10);
                    }
                    else
                    {
                        // The array is kept by reference, so changing it after construction
                        // changes what ReceiveNext returns.
                        this.readData = incomingData;
                    }
                }

                /// <summary>
                /// 获取流是否处于写入模式。
                /// </summary>
                public bool isWriting => this.write;

                /// <summary>
                /// 获取流是否处于读取模式。
                /// </summary>
                public bool isReading => !this.write;

                /// <summary>
                /// 获取流中数据项的数量。
                /// </summary>
                public int Count => this.isWriting ? this.writeData.Count : this.readData.Length;

                /// <summary>
                /// 获取流是否还有更多数据可供读取。
                /// </summary>
                public bool HasMore => !this.write && this.readData != null && this.currentItemBase + this.currentItem < this.readData.Length;

                /// <summary>
                /// 从流中读取下一个数据项。
                /// </summary>
                /// <returns>流中的下一个数据项</returns>
                public object ReceiveNext()
                {
                    // Reading a writing stream logs an error and returns null instead of throwing,
                    // which a caller cannot tell apart from a stored null.
                    if (this.write)
                    {
                        Debug.LogError("Error: you cannot read this stream that you are writing!");
                        return null;
                    }
                    // The read index is currentItemBase plus currentItem; reading past the end
                    // throws IndexOutOfRangeException from the array, so callers check HasMore
                    // first.
                    object result = this.readData[this.currentItemBase + this.currentItem];
                    // currentItem is a byte, so this increment wraps 255 to 0.
                    this.currentItem += 1;
                    // A wrap moves the base up by 256 so the combined index keeps growing: the
                    // 256th read returns item 255 and leaves currentItem 0 with base 256, so the
                    // next read takes item 256.
                    if (this.currentItem == 0)
                    {
                        this.currentItemBase += 256;
                    }
                    return result;
                }

                /// <summary>
                /// 查看流中的下一个数据项而不移动读取位置。
                /// </summary>
                /// <returns>流中的下一个数据项</returns>
                public object PeekNext()
                {
                    if (this.write)
                    {
                        Debug.LogError("Error: you cannot read this stream that you are writing!");
                        return null;
                    }
                    // Same combined index as ReceiveNext but neither counter moves, so PeekNext
                    // then ReceiveNext return the same item.
                    return this.readData[this.currentItemBase + this.currentItem];
                }

                /// <summary>
                /// 将下一个数据项发送到流中。
                /// </summary>
                /// <param name="obj">要发送的数据项</param>
                public void SendNext(object obj)
                {
                    // Writing to a reading stream logs an error and the value is dropped.
                    if (!this.write)
                    {
                        Debug.LogError("Error: you cannot write/send to this stream that you are reading!");
                        return;
                    }
                    // Items keep call order; ToJArray emits them in that order, so the reader must
                    // call ReceiveNext in the same order and count.
                    this.writeData.Add(obj);
                }

                /// <summary>
                /// 将流转换为JSON数组格式
                /// </summary>
                /// <returns>包含流中所有数据的JArray</returns>
                public Newtonsoft.Json.Linq.JArray ToJArray()
                {
                    var jArray = new Newtonsoft.Json.Linq.JArray();

                    // A writing stream serializes its collected items; a reading stream serializes
                    // its whole array from index 0, however far ReceiveNext has advanced.
                    if (this.isWriting)
                    {
                        for (int i = 0; i < this.writeData.Count; i++)
                        {
                            jArray.Add(SerializeValue(this.writeData[i]));
                        }
                    }
                    else if (this.readData != null)
                    {
                        // A read-mode stream built with null data has no readData and yields an
                        // empty JArray here.
                        for (int i = 0; i < this.readData.Length; i++)
                        {
                            jArray.Add(SerializeValue(this.readData[i]));
                        }
                    }

                    return jArray;
                }

                /// <summary>
                /// 从JSON数组创建MultiplayerStream
                /// </summary>
                /// <param name="arr">包含数据的JSON数组</param>
                /// <returns>包含解析后数据的MultiplayerStream实例</returns>
                public static MultiplayerStream FromJArray(Newtonsoft.Json.Linq.JArray arr)
                {
                    // Null or empty input gives a reading stream over a zero-length array, so
                    // Count is 0 and HasMore is false rather than a null array.
                    if (arr == null || arr.Count == 0)
                        return new MultiplayerStream(false, new object[0]);

                    var data = new object[arr.Count];
                    // Each element goes through DeserializeValue, so tagged objects come back as
                    // typed values in their original order.
                    for (int i = 0; i < arr.Count; i++)
                        data[i] = DeserializeValue(arr[i]);

                    return new MultiplayerStream(false, data);
                }

                // ===================== 序列化核心 =====================
                /// <summary>
                /// 序列化值为 JSON Token，带类型标记
                /// </summary>
                /// <param name="value">要序列化的值</param>
                /// <returns>序列化后的JSON Token</returns>
                public static Newtonsoft.Json.Linq.JToken SerializeValue(object value)
                {
                    // Each value becomes an object {"t": tag, "v": payload}, and the first
                    // matching test wins: 5 gives {"t":"i","v":5} and Vector2(1,2) gives
                    // {"t":"v2","v":[1.0,2.0]}. A player is sent as its ID and an enum as its
                    // Int32 value, so an enum whose value does not fit throws OverflowException.
                    // Unlisted types such as uint, char or arrays go out as ToString() text tagged
                    // "s" and read back as strings.
                    if (value == null)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "null" };
                    else if (value is int intVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "i", ["v"] = intVal };
                    else if (value is float floatVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "f", ["v"] = floatVal };
                    else if (value is double doubleVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "d", ["v"] = doubleVal };
                    else if (value is bool boolVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "b", ["v"] = boolVal };
                    else if (value is string strVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "s", ["v"] = strVal };
                    else if (value is byte byteVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "bt", ["v"] = byteVal };
                    else if (value is short shortVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "sh", ["v"] = shortVal };
                    else if (value is long longVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "l", ["v"] = longVal };
                    else if (value is Vector3 v3)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "v3", ["v"] = new Newtonsoft.Json.Linq.JArray { v3.x, v3.y, v3.z } };
                    else if (value is Vector2 v2)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "v2", ["v"] = new Newtonsoft.Json.Linq.JArray { v2.x, v2.y } };
                    else if (value is Quaternion q)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "q", ["v"] = new Newtonsoft.Json.Linq.JArray { q.x, q.y, q.z, q.w } };
                    else if (value is Color c)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "c", ["v"] = new Newtonsoft.Json.Linq.JArray { c.r, c.g, c.b, c.a } };
                    else if (value is MultiplayerPlayer playerVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "pp", ["v"] = playerVal.ID };
                    else if (value is Enum enumVal)
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "enum", ["v"] = Convert.ToInt32(enumVal) };
                    else
                        return new Newtonsoft.Json.Linq.JObject { ["t"] = "s", ["v"] = value.ToString() };
                }

                /// <summary>
                /// 反序列化 JSON Token 为指定类型值
                /// </summary>
                /// <param name="token">要反序列化的JSON Token</param>
                /// <returns>反序列化后的对象值</returns>
                public static object DeserializeValue(Newtonsoft.Json.Linq.JToken token)
                {
                    // A missing token or JSON null reads as null.
                    if (token == null || token.Type == Newtonsoft.Json.Linq.JTokenType.Null)
                        return null;

                    // A token that is not an object, such as a bare number not written by
                    // SerializeValue, converts through ToObject<object>, which gives Json.NET's
                    // default type, for example long for an integer.
                    if (!(token is Newtonsoft.Json.Linq.JObject obj))
                        return token.ToObject<object>();

                    // A missing "t" leaves t null, which matches no case and goes to default.
                    string t = obj["t"]?.ToString();
                    Newtonsoft.Json.Linq.JToken v = obj["v"];

                    switch (t)
                    {
                        case "null": return null;
                        // Value<T> converts the payload, so an "i" value outside Int32 range or a
                        // "bt" value above 255 throws during conversion.
                        case "i": return v.Value<int>();
                        case "f": return v.Value<float>();
                        case "d": return v.Value<double>();
                        case "b": return v.Value<bool>();
                        case "s": return v.Value<string>();
                        case "bt": return v.Value<byte>();
                        case "sh": return v.Value<short>();
                        case "l": return v.Value<long>();
                        // Vector, quaternion and color payloads go through the Safe helpers, which
                        // return a default instead of throwing when the array is missing or too
                        // short.
                        case "v3": return SafeVector3(v);
                        case "v2": return SafeVector2(v);
                        case "q": return SafeQuaternion(v);
                        case "c": return SafeColor(v);
                        case "pp":
                            int playerId = v.Value<int>();
                            // The ID is looked up with MultiplayerNetwork.FindPlayer; if that
                            // gives null, a new non-local player named Player_ plus the ID is
                            // built, so ID 5 gives Player_5, and it is added to no room's Players.
                            return MultiplayerNetwork.FindPlayer(playerId) ?? new MultiplayerPlayer(playerId, "Player_" + playerId, false);
                        // Enums come back as plain int because the tag carries no enum type; the
                        // receiver casts to its own enum.
                        case "enum": return v.Value<int>();
                        // Unknown tags return the payload as Json.NET's default object, or null
                        // when "v" is missing.
                        default: return v?.ToObject<object>();
                    }
                }

                private static Vector3 SafeVector3(Newtonsoft.Json.Linq.JToken v)
                {
                    // Needs at least three elements; extra ones are ignored and fewer give
                    // Vector3.zero.
                    if (v is Newtonsoft.Json.Linq.JArray arr && arr.Count >= 3)
                        return new Vector3(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>());
                    return Vector3.zero;
                }

                private static Vector2 SafeVector2(Newtonsoft.Json.Linq.JToken v)
                {
                    // Needs at least two elements; fewer give Vector2.zero.
                    if (v is Newtonsoft.Json.Linq.JArray arr && arr.Count >= 2)
                        return new Vector2(arr[0].Value<float>(), arr[1].Value<float>());
                    return Vector2.zero;
                }

                private static Quaternion SafeQuaternion(Newtonsoft.Json.Linq.JToken v)
                {
                    // Short or missing payloads give Quaternion.identity, the no-rotation value,
                    // not an all-zero quaternion.
                    if (v is Newtonsoft.Json.Linq.JArray arr && arr.Count >= 4)
                        return new Quaternion(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(), arr[3].Value<float>());
                    return Quaternion.identity;
                }

                private static Color SafeColor(Newtonsoft.Json.Linq.JToken v)
                {
                    // Four elements give RGBA, three give RGB with alpha 1, and fewer give white,
                    // so [1,0,0] reads as opaque red.
                    if (v is Newtonsoft.Json.Linq.JArray arr && arr.Count >= 4)
                        return new Color(arr[0].Value<float>(), arr[1].Value<float>(), arr[2].Value<float>(), arr[3].Value<float>());
                    if (v is Newtonsoft.Json.Linq.JArray arr2 && arr2.Count >= 3)
                        return new Color(arr2[0].Value<float>(), arr2[1].Value<float>(), arr2[2].Value<float>(), 1f);
                    return Color.white;
                }

                /// <summary>
                /// Fixed at construction; picks whether writeData or readData is used.
                /// </summary>
                private bool write;
                /// <summary>
                /// Set only when the constructor got null data; grows by one per SendNext.
                /// </summary>
                private List<object> writeData;
                /// <summary>
                /// Set only when the constructor got non-null data; walked in order by ReceiveNext.
                /// </summary>
                private object[] readData;
                /// <summary>
                /// The low byte of the read position. ReceiveNext and PeekNext index readData with
                /// currentItemBase plus this value.
                /// </summary>
                internal byte currentItem;
                /// <summary>
                /// Grows by 256 each time currentItem wraps; the two together form the read index.
                /// </summary>
                private int currentItemBase;
            }

            /// <summary>
            /// 表示有关玩家在Unity多人游戏网络会话中的信息。
            /// </summary>
            public class MultiplayerPlayer : IComparable<MultiplayerPlayer>, IComparable<int>, IEquatable<MultiplayerPlayer>, IEquatable<int>
            {
                /// <summary>
                /// 此玩家的唯一标识符。
                /// </summary>
                public int ID { get; set; }

                /// <summary>
                /// Starts empty and the setter maps null to empty, so NickName is never null and
                /// ToString needs no null check.
                /// </summary>
                private string _nickName = "";

                /// <summary>
                /// 此玩家的昵称，其他玩家也可见。
                /// 游戏中的易读标识。不保证唯一性。
                /// </summary>
                public string NickName
                {
                    get { return _nickName; }
                    set { _nickName = value ?? ""; }
                }

                /// <summary>
                /// 玩家账户的用户ID。
                /// </summary>
                public string UserId { get; internal set; }

                /// <summary>
                /// 表示玩家是否处于非活跃状态。
                /// </summary>
                public bool IsInactive { get; set; }

                /// <summary>
                /// 获取值以指示此玩家是否为本地玩家。在创建时设置。
                /// </summary>
                public bool IsLocal { get; private set; }

                /// <summary>
                /// 设置此玩家的自定义属性。这些属性将同步到房间中的其他玩家。
                /// </summary>
                /// <param name="propertiesToSet">要更改的属性名词典。</param>
                public void SetCustomProperties(Hashtable propertiesToSet)
                {
                    // Forwards with no expected values and webForward false.
                    this.SetCustomProperties(propertiesToSet, null, false);
                }

                /// <summary>
                /// 设置此玩家的自定义属性。先写入本地缓存，已连接时再同步到房间中的其他玩家。
                /// </summary>
                /// <param name="propertiesToSet">要更改的属性名词典。</param>
                /// <param name="expectedValues">未使用。</param>
                /// <param name="webForward">未使用。</param>
                public void SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues, bool webForward)
                {
                    // Null input changes nothing, locally or on the network.
                    if (propertiesToSet == null) return;

                    foreach (System.Collections.DictionaryEntry entry in propertiesToSet)
                    {
                        // Each entry overwrites the local copy key by key; keys not in
                        // propertiesToSet keep their values, and a null value is stored as null
                        // rather than removing the key.
                        this._customProperties[entry.Key] = entry.Value;
                    }

                    // When not connected only the local cache changes, and nothing here records
                    // the change for a later send.
                    if (MultiplayerNetwork.connected)
                    {
                        MultiplayerNetwork.SetPlayerProperties(this, propertiesToSet);
                    }
                }

                /// <summary>
                /// 玩家的自定义属性哈希表。
                /// </summary>
                public Hashtable CustomProperties => this._customProperties;

                /// <summary>
                /// 使用指定的ID、昵称和本地标记创建玩家。
                /// </summary>
                public MultiplayerPlayer(int id, string nickname, bool isLocal)
                {
                    this.ID = id;
                    // The NickName setter already maps null to empty, so this ?? gives the same
                    // result.
                    this.NickName = nickname ?? "";
                    // IsLocal has a private setter, so it stays as set here for the life of the
                    // player.
                    this.IsLocal = isLocal;
                }

                /// <summary>
                /// 查找具有指定ID的玩家。如果未找到则返回null。
                /// </summary>
                /// <param name="ID">玩家的ID。</param>
                /// <returns>具有指定ID的玩家，如果不存在则返回null</returns>
                public static MultiplayerPlayer Find(int ID)
                {
                    // Static shortcut; the lookup itself is done by MultiplayerNetwork.FindPlayer.
                    return MultiplayerNetwork.FindPlayer(ID);
                }

                /// <summary>
                /// 按ID比较两个MultiplayerPlayer对象。other为null时返回0。
                /// </summary>
                /// <param name="other">要与此MultiplayerPlayer对象比较的对象。</param>
                /// <returns>ID的比较结果。</returns>
                public int CompareTo(MultiplayerPlayer other)
                {
                    if (other == null)
                    {
                        return 0;
                    }

                    // Ordering is by ID alone: IDs 2 and 7 give a negative result whatever the
                    // nicknames.
                    return this.ID.CompareTo(other.ID);
                }

                /// <summary>
                /// 将此玩家的ID与给定的整数进行比较。
                /// </summary>
                /// <param name="other">要比较的整数。</param>
                /// <returns>ID的比较结果。</returns>
                public int CompareTo(int other)
                {
                    return this.ID.CompareTo(other);
                }

                /// <summary>
                /// 检查此玩家的ID是否等于另一个玩家的ID。
                /// </summary>
                /// <param name="other">要与此MultiplayerPlayer对象比较的对象。</param>
                /// <returns>如果ID相等返回true，否则返回false。</returns>
                public bool Equals(MultiplayerPlayer other)
                {
                    return other != null && this.ID == other.ID;
                }

                /// <summary>
                /// 检查此玩家的ID是否等于给定的整数。
                /// </summary>
                /// <param name="other">玩家ID。</param>
                /// <returns>如果ID相等返回true，否则返回false。</returns>
                public bool Equals(int other)
                {
                    return this.ID == other;
                }

                /// <summary>
                /// 检查某个对象是否等于此玩家（ID匹配）或与此玩家的ID相同。
                /// </summary>
                /// <param name="obj">检查的对象。</param>
                /// <returns>如果对象相等返回true，否则返回false。</returns>
                public override bool Equals(object obj)
                {
                    // Accepts another player or a boxed int, so Equals((object)5) is true for ID
                    // 5; any other type, long included, compares unequal.
                    if (obj is MultiplayerPlayer)
                    {
                        var otherPlayer = obj as MultiplayerPlayer;
                        return this.ID == otherPlayer.ID;
                    }

                    if (obj is int)
                    {
                        var otherId = (int)obj;
                        return this.ID == otherId;
                    }

                    return false;
                }

                /// <summary>
                /// 此MultiplayerPlayer的hashCode。
                /// </summary>
                /// <returns>返回此MultiplayerPlayer的哈希码</returns>
                public override int GetHashCode()
                {
                    // Uses only ID, matching every Equals overload, so two instances with the same
                    // ID count as one key in a Dictionary or HashSet.
                    return this.ID.GetHashCode();
                }

                /// <summary>
                /// 包含玩家信息的字符串。
                /// </summary>
                /// <returns>包含玩家昵称的格式化字符串</returns>
                public override string ToString()
                {
                    // Shows only the quoted nickname, for example 'Player_5', not the ID.
                    return "'" + this.NickName + "'";
                }

                /// <summary>
                /// Created with the player and not reassigned in this class, so CustomProperties is
                /// never null.
                /// </summary>
                private Hashtable _customProperties = new Hashtable();

                /// <summary>
                /// 用于存储游戏应用程序中需要的值的对象。
                /// </summary>
                public object TagObject { get; set; }

                /// <summary>
                /// 玩家是否为主机。
                /// </summary>
                /// <returns>如果玩家是主机返回true，否则返回false</returns>
                public bool IsMasterClient { get; set; }
            }

            /// <summary>
            /// 表示多人游戏房间的类，包含房间信息和玩家管理功能
            /// </summary>
            public class Room : RoomInfo
            {
                /// <summary>
                /// 房间内的玩家，按ID索引。
                /// </summary>
                internal Dictionary<int, MultiplayerPlayer> Players = new Dictionary<int, MultiplayerPlayer>();

                /// <summary>
                /// 房间的名称（也用于网络匹配）。
                /// </summary>
                public new string Name
                {
                    // Both accessors pass through to RoomInfo.Name, so that setter's null-to-empty
                    // rule applies here too.
                    get { return base.Name; }
                    internal set { base.Name = value; }
                }

                /// <summary>
                /// 设置房间是否开放以供加入。
                /// 在房间内时同步到房间属性。
                /// </summary>
                /// <returns>如果房间打开返回true，否则返回false</returns>
                public new bool IsOpen
                {
                    // These members hide the base ones with new rather than overriding them, so
                    // code holding a RoomInfo reference to a Room calls the base setter and
                    // nothing is sent.
                    get
                    {
                        return base.IsOpen;
                    }
                    set
                    {
                        // The base value changes first, so the getter returns the new value even
                        // outside a room; inside a room it is also sent under byte key 253.
                        base.IsOpen = value;
                        if (MultiplayerNetwork.inRoom)
                        {
                            MultiplayerNetwork.SetRoomProperties(new Hashtable() { { (byte)253, value } });
                        }
                    }
                }

                /// <summary>
                /// 设置房间是否对游戏大厅可见（在加入匹配时可见）。
                /// </summary>
                /// <returns>如果房间可见返回true，否则返回false</returns>
                public new bool IsVisible
                {
                    get
                    {
                        return base.IsVisible;
                    }
                    set
                    {
                        // Same pattern as IsOpen, sent under byte key 254.
                        base.IsVisible = value;
                        if (MultiplayerNetwork.inRoom)
                        {
                            MultiplayerNetwork.SetRoomProperties(new Hashtable() { { (byte)254, value } });
                        }
                    }
                }

                /// <summary>
                /// 设置此房间允许的最大玩家数。房间的容量。
                /// </summary>
                /// <returns>房间允许的最大玩家数</returns>
                public new int MaxPlayers
                {
                    get { return (int)base.MaxPlayers; }
                    set
                    {
                        // The int is narrowed to byte, keeping only the low 8 bits: 300 stores 44
                        // and the getter then returns 44. The same byte goes out under key 255.
                        base.MaxPlayers = (byte)value;
                        if (MultiplayerNetwork.inRoom)
                        {
                            MultiplayerNetwork.SetRoomProperties(new Hashtable() { { (byte)255, (byte)value } });
                        }
                    }
                }

                /// <summary>
                /// 房间内的当前玩家计数。从Players获取。
                /// </summary>
                /// <returns>房间内当前的玩家数量</returns>
                public new int PlayerCount
                {
                    // Derived from Players, not the base PlayerCount, which a RoomInfo-typed
                    // reference to the same room still reads separately.
                    get { return this.Players.Count; }
                }

                /// <summary>
                /// 房主玩家的ID。
                /// </summary>
                protected internal int MasterClientId { set { this._masterClientId = value; } }

                /// <summary>
                /// 设置此房间的自定义属性。这些属性将同步到房间中的其他玩家。
                /// </summary>
                /// <param name="propertiesToSet">要更改的属性名词典。</param>
                public void SetCustomProperties(Hashtable propertiesToSet)
                {
                    this.SetCustomProperties(propertiesToSet, null, false);
                }

                /// <summary>
                /// 设置此房间的自定义属性。先写入本地缓存，再同步到房间中的其他玩家。
                /// </summary>
                /// <param name="propertiesToSet">要更改的属性名词典。</param>
                /// <param name="expectedValues">未使用。</param>
                /// <param name="webForward">未使用。</param>
                public void SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues, bool webForward)
                {
                    if (propertiesToSet == null) return;

                    foreach (System.Collections.DictionaryEntry entry in propertiesToSet)
                    {
                        // Writes into the inherited RoomInfo table, the same one CustomProperties
                        // returns, key by key.
                        this.CustomProperties[entry.Key] = entry.Value;
                    }

                    // Unlike MultiplayerPlayer.SetCustomProperties, this calls the network without
                    // checking connection, passing the caller's table as it is.
                    MultiplayerNetwork.SetRoomProperties(propertiesToSet);
                }

                /// <summary>
                /// 获取房间信息字符串。
                /// </summary>
                public override string ToString()
                {
                    // Uses Room's hidden members, so the count is Players.Count; {4}/{3} puts
                    // count before capacity, as in "Room: 'arena' visible,open 3/8 players."
                    return string.Format("Room: '{0}' {1},{2} {4}/{3} players.", this.Name, this.IsVisible ? "visible" : "hidden", this.IsOpen ? "open" : "closed", this.MaxPlayers, this.PlayerCount);
                }

                /// <summary>
                /// Holds the ID set through the write-only MasterClientId property.
                /// </summary>
                private int _masterClientId;
            }

            /// <summary>
            /// 关于房间的摘要信息。
            /// </summary>
            public class RoomInfo
            {
                /// <summary>
                /// 自定义房间属性。
                /// </summary>
                public Hashtable CustomProperties => this._customProperties;

                /// <summary>
                /// 房间的名称（也用于网络匹配）。
                /// </summary>
                public string Name
                {
                    get { return _name; }
                    // Null maps to empty, so Equals and GetHashCode below can call methods on Name
                    // without a null check.
                    internal set { _name = value ?? ""; }
                }

                /// <summary>
                /// 房间内玩家的计数。
                /// </summary>
                public int PlayerCount { get; set; }

                /// <summary>
                /// 此房间允许的最大玩家数。房间的容量。
                /// </summary>
                public byte MaxPlayers
                {
                    get { return this._maxPlayers; }
                    set { this._maxPlayers = value; }
                }

                /// <summary>
                /// 设置房间是否开放以供加入。
                /// </summary>
                public bool IsOpen
                {
                    get { return this._isOpen; }
                    set { this._isOpen = value; }
                }

                /// <summary>
                /// 设置房间是否对游戏大厅可见（在加入匹配时可见）。
                /// </summary>
                public bool IsVisible
                {
                    get { return _isVisible; }
                    set { this._isVisible = value; }
                }

                /// <summary>
                /// Created with the object and not reassigned in this class, so CustomProperties is
                /// never null.
                /// </summary>
                private Hashtable _customProperties = new Hashtable();
                private string _name = "";
                private byte _maxPlayers;
                /// <summary>
                /// New rooms start open and visible, while MaxPlayers starts at 0.
                /// </summary>
                private bool _isOpen = true;
                private bool _isVisible = true;

                /// <summary>
                /// protected internal limits construction to this assembly and derived types such
                /// as Room.
                /// </summary>
                protected internal RoomInfo()
                {
                }

                /// <summary>
                /// 检查两个房间是否相等。房间被认为相等如果它们的名称相同。
                /// </summary>
                public override bool Equals(object other)
                {
                    RoomInfo otherRoom = other as RoomInfo;
                    // Rooms compare by name alone with ordinal, case-sensitive equality, so
                    // "Arena" and "arena" differ, other fields are ignored, and a Room equals a
                    // RoomInfo of the same name.
                    return otherRoom != null && this.Name.Equals(otherRoom.Name);
                }

                /// <summary>
                /// 获取房间的哈希码。
                /// </summary>
                public override int GetHashCode()
                {
                    // Hash from Name only, consistent with Equals.
                    return this.Name.GetHashCode();
                }

                /// <summary>
                /// 获取房间信息字符串。
                /// </summary>
                public override string ToString()
                {
                    // Same format as Room.ToString but reads the stored PlayerCount property
                    // rather than a Players count.
                    return string.Format("Room: '{0}' {1},{2} {4}/{3} players.", this.Name, this.IsVisible ? "visible" : "hidden", this.IsOpen ? "open" : "closed", this.MaxPlayers, this.PlayerCount);
                }
            }

            /// <summary>
            /// 这个属性标记的方法可以被远程调用。
            /// </summary>
            public class NetworkRpc : System.Attribute
            {
            }
        }
    }
}
