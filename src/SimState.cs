/*
 * Captures the simulation's mutable state by reflection, using one walker that runs in three
 * modes: hashing for lockstep checks, writing a deflated binary snapshot, and reading a snapshot
 * back over the live objects. Roots gathers the world, mechs, players, motions, sorted collision
 * shapes and sorted scene nodes. Number gives those roots ids in a fixed order. WalkGroup then
 * visits nine groups, descending through Walk, Reference and Contents down to single fields. The
 * stream carries no field names, so writer and reader must see the same roots, slot occupancy and
 * flags, and visit every field in the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

// The whole simulation as data, for three things: hashing the state so
// the lockstep check means something, snapshot and rewind, and comparing
// two sessions to find where they parted company.
//
// One walker does all three. Each field is visited in a fixed order;
// what that visit does depends on the mode. Hashing mixes the value in.
// Writing snapshots the field by copying. Reading puts the copy back
// through what the walk hands back. One method means the three agree
// about what the state is.
public static class SimState
{
    // Types whose values matter but which cannot be followed as data:
    // the walk leaves them standing as they are.
    static readonly HashSet<string> Opaque = new HashSet<string>
    {
        "TerrainHeight", "WtbShape", "PrjFile", "AiScripts+Script", "Reel",
        "SceneModel+WorldSettings", "GridObject", "SceneModel+Formation",
        "SceneModel+Block"
    };

    // Walked only through their primitive, enum and string fields.
    static readonly HashSet<string> Shallow = new HashSet<string>
    {
        "CollisionShape", "SimShapeObject"
    };

    // Types a snapshot builds fresh on read rather than reading into the
    // live object.
    static readonly HashSet<string> FreshOnRead = new HashSet<string>
    {
        "MechPilot+AiRule"
    };

    // Excluded as scratch.
    static readonly HashSet<string> Excluded = new HashSet<string>
    {
        "MechPilot.liveTwist",
        "MechPilot.livePitch",
        "MechPilot.liveTick",
        "MechPilot.liveSyncClock",
        "MechPilot.liveRunning",
        "SimNode.worldVersion",
        "SimNode.world",
        "MotionPlayer.IsLocal", "SceneModel.starSides", "SceneModel+Team.Side",
        "SimShapeObject.<Shown>k__BackingField",
        "Combat.Career", "Combat.AimedShape",
        "Combat.HitFadePending", "Combat.HitFadeCount",
        "Combat.CriticalHeatWarned", "Combat.CriticalHeatWarningTime",
        "Combat.LocalMechDestroyed", "Combat.EjectStarted",
        "Combat.LocalPlayerId",
        // belongs to whichever scene the terrain came from
        "Combat.Terrain", "Combat.World", "Combat.s_mechs",
        "Combat.KillCount",
        "Effects.g_effectInfo", "Effects.TitaniumEffectInfo",
        "Effects.GblEffectInfo", "Effects.MercsEffectInfo",
        // operator diagnostic state; replay divergence should not undo UI
        // choices
        "Effects.g_effectCameraEnabled", "Effects.g_effectCameraActive",
        "Effects.g_effectCameraEffect", "Effects.g_effectCameraLight",
        "Effects.g_lodQuality", "Effects.g_impactFx",
        "Effects.s_pending", "Effects.s_pendingOrder",
        "Shots.g_shots", "Shots.LastLocalMissile",
        "Shots.TrackedShot", "Shots.HasTrackedView", "Shots.TrackedPosition", "Shots.TrackedHeading",
        "Shots.s_pending", "Shots.s_pendingOrder",
        "Effects.s_templates", "Effects.TitaniumEffectRadius",
        "Effects.s_loggedRadii", "Shots.TitaniumShotRadius", "Shots.s_loggedRadii",
        "Targeting.InspectResult", "Targeting.InspectShown", "MechPilot.s_collisionSoundPlayed",
        "MechPilot.NetWeaponFired",
        "MechPilot.s_block", "MechPilot.s_manualWeaponCycle", "StarOrders.s_orderer",
        "SceneModel.InertDiagEnabled", "SceneModel.s_running", "ShapeCollision.s_colliders",
        "ShapeCollision.s_byMesh",
        // working results, written before they are read in the same pass
        "ShapeCollision.s_hits",
        "ShapeCollision.HitNormal",
        "ShapeCollision.SegmentNormal", "MechPilot.s_segmentNormal", "MechPilot.remembered"
    };

    // Nested types are keyed with their declaring type's name.
    static string TypeKey(Type p_type)
    {
        // Only one level of nesting is named: SceneModel.Player keys as "SceneModel+Player", while
        // a type nested two deep keys by its immediate declaring type alone. The Opaque, Shallow,
        // FreshOnRead and Excluded sets are matched against these keys.
        return p_type.IsNested ? p_type.DeclaringType.Name + "+" + p_type.Name : p_type.Name;
    }

    // Field lists per type, cached.
    static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

    /// <summary>
    /// Collects instance fields from the type and its base types, stopping at object, MonoBehaviour
    /// or ValueType. Each field is filtered by Excluded, by the Shallow rule of the requested type
    /// and by Skipped. The cached array is the field order that every mode uses, and this shared
    /// order is what keeps hashing, writing and reading aligned.
    /// </summary>
    static FieldInfo[] FieldsOf(Type p_type)
    {
        FieldInfo[] cached;
        if (s_fields.TryGetValue(p_type, out cached))
        {
            return cached;
        }
        List<FieldInfo> found = new List<FieldInfo>();
        // Shallow is decided once for the requested type and also applies to the fields it
        // inherits.
        bool shallow = Shallow.Contains(TypeKey(p_type));
        for (Type type = p_type;
             type != null && type != typeof(object) && type != typeof(MonoBehaviour) && type != typeof(ValueType);
             type = type.BaseType)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Excluded is keyed by the declaring type, so an inherited field is excluded under
                // its base type's name, not the derived one.
                if (Excluded.Contains(TypeKey(type) + "." + field.Name))
                {
                    continue;
                }
                if (shallow && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum && field.FieldType != typeof(string))
                {
                    continue;
                }
                if (Skipped(field.FieldType))
                {
                    continue;
                }
                found.Add(field);
            }
        }
        // Sorted by declaring type and name, so the order does not depend
        // on the one reflection hands out.
        found.Sort((FieldInfo a, FieldInfo b) => string.CompareOrdinal(a.DeclaringType.Name + "." + a.Name, b.DeclaringType.Name + "." + b.Name));
        // The sort key uses the declaring type's simple name, so base and derived fields mix
        // alphabetically: "Base.b" sorts before "Derived.a".
        cached = found.ToArray();
        s_fields[p_type] = cached;
        return cached;
    }

    // Field types the walk steps over without reading: Unity objects other
    // than the mech and the scene model, code, pointers, native
    // collections and render data.
    static bool Skipped(Type p_type)
    {
        // Only the exact types MechPilot and SceneModel pass. Any other UnityEngine.Object field,
        // including a subclass of those two, is stepped over in every mode.
        if (typeof(UnityEngine.Object).IsAssignableFrom(p_type)
            && p_type != typeof(MechPilot) && p_type != typeof(SceneModel))
        {
            return true;
        }
        // MemberInfo includes Type, so fields holding Type objects are never walked.
        if (typeof(Delegate).IsAssignableFrom(p_type) || typeof(MemberInfo).IsAssignableFrom(p_type))
        {
            return true;
        }
        if (p_type.IsPointer || p_type == typeof(IntPtr) || p_type == typeof(UIntPtr))
        {
            return true;
        }
        // A type with no namespace gives null, which is treated as empty so the prefix checks
        // simply fail.
        string ns = p_type.Namespace ?? "";
        if (ns.StartsWith("Unity.Collections") || ns.StartsWith("Unity.Entities") || ns.StartsWith("UnityEngine.Rendering"))
        {
            return true;
        }
        if (p_type == typeof(MaterialPropertyBlock))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Chooses what each Walker primitive does with a value. Hash and Write hand back the value
    /// they were given, while Read hands back what the stream holds.
    /// </summary>
    enum Mode
    {
        Hash,
        Write,
        Read,
    }

    // Reference identity for the walker's id table.
    sealed class RefComparer : IEqualityComparer<object>
    {
        /// <summary>
        /// Compares by reference and uses the identity hash, so two distinct objects that are equal
        /// through an overridden Equals still get separate ids. Changing an object's fields cannot
        /// move it to another bucket.
        /// </summary>
        public static readonly RefComparer Instance = new RefComparer();

        public new bool Equals(object a, object b)
        {
            return a == b;
        }

        public int GetHashCode(object o)
        {
            return RuntimeHelpers.GetHashCode(o);
        }
    }

    // The walker: one field visit, three things done with it. In Hash
    // mode values are mixed in; in Write mode they are captured to the
    // stream; in Read mode the stream is handed back through what the
    // walk returns, so a visit either copies a value in place or
    // allocates a fresh node when the live one has the wrong shape.
    sealed class Walker
    {
        /// <summary>
        /// Set once when each Walker is built; every primitive below switches on it.
        /// </summary>
        public Mode Mode;

        // FNV-1a.
        public ulong Hash = 14695981039346656037UL;

        /// <summary>
        /// Performs one FNV-1a step per 64-bit value rather than per byte: the whole value is xored
        /// in, then multiplied by the 64-bit FNV prime with wrap-around. A negative long enters as
        /// its two's-complement bits, so -1 mixes as 0xFFFFFFFFFFFFFFFF.
        /// </summary>
        public void Mix(ulong p_value)
        {
            Hash ^= p_value;
            Hash *= 1099511628211UL;
        }

        // --- snapshot/read machinery ---

        public BinaryWriter W;
        public BinaryReader R;

        // Reference identity; two field values pointing at the same
        // object must land pointing at the same object on read.
        public readonly Dictionary<object, int> Ids = new Dictionary<object, int>(RefComparer.Instance);
        /// <summary>
        /// Entry n of Objects is the object with id n, and Ids maps each object back to its id.
        /// Both fill in walk order, so writer and reader agree on ids only if they meet objects in
        /// the same sequence.
        /// </summary>
        public readonly List<object> Objects = new List<object>();
        /// <summary>
        /// Types and TypeIndex form the table behind TypeToken; TypeIndex is consulted only when
        /// writing.
        /// </summary>
        public readonly List<string> Types = new List<string>();
        public readonly Dictionary<string, int> TypeIndex = new Dictionary<string, int>();

        // Objects made on read, and what did not match.
        public int Made;
        /// <summary>
        /// Made, Mismatches and FirstMismatch are reported only after a read. Note can still count
        /// in the other modes, but nothing reads those counts there.
        /// </summary>
        public int Mismatches;
        public string FirstMismatch;

        /// <summary>
        /// Only the first description is kept, so the log names where trouble started while the
        /// count shows how much there was.
        /// </summary>
        public void Note(string p_what)
        {
            Mismatches++;
            if (FirstMismatch == null)
            {
                FirstMismatch = p_what;
            }
        }

        // Numbers an object once; a second registration returns -1 and
        // keeps the first id.
        public int Register(object p_object)
        {
            // Null is refused, so Number can pass an absent world or an empty shot slot without a
            // guard. A duplicate keeps its first id, so an object listed under two roots is
            // numbered once.
            if (p_object == null || Ids.ContainsKey(p_object))
            {
                return -1;
            }
            Ids[p_object] = Objects.Count;
            Objects.Add(p_object);
            return Objects.Count - 1;
        }

        /// <summary>
        /// Every integer, bool, enum and reference tag passes through here as 64 bits. In Read mode
        /// p_value is ignored and the next Int64 is consumed, which is why readers pass placeholder
        /// zeros.
        /// </summary>
        public long Int(long p_value)
        {
            switch (Mode)
            {
                case Mode.Hash: Mix((ulong)p_value); return p_value;
                case Mode.Write: W.Write(p_value); return p_value;
                default: return R.ReadInt64();
            }
        }

        /// <summary>
        /// Encoded as 1 or 0; on read, any nonzero value counts as true.
        /// </summary>
        public bool Bool(bool p_value)
        {
            return Int(p_value ? 1 : 0) != 0;
        }

        // Carried by snapshots with exact bits, left out of the hash.
        public double Float(double p_value)
        {
            // A float field is widened to double on write and narrowed on read, and every finite
            // float survives that round trip unchanged. Because hashing skips floats entirely,
            // float differences between machines cannot change the hash.
            switch (Mode)
            {
                case Mode.Hash: return p_value;
                case Mode.Write: W.Write(p_value); return p_value;
                default: return R.ReadDouble();
            }
        }

        public string Str(string p_value)
        {
            switch (Mode)
            {
                // The hash takes each character, then the length, so "ab" followed by "c" differs
                // from "a" followed by "bc". Null mixes a marker and then -1 cast to ulong as its
                // length, which keeps it apart from the empty string, whose hash mixes only a
                // length of 0.
                case Mode.Hash:
                    if (p_value == null)
                    {
                        Mix(0xFFFFFFFFUL);
                    }
                    else
                    {
                        foreach (char c in p_value)
                        {
                            Mix(c);
                        }
                    }
                    Mix((ulong)(p_value != null ? p_value.Length : -1));
                    return p_value;
                case Mode.Write:
                    // A presence flag goes first because BinaryWriter.Write(string) does not
                    // accept null.
                    W.Write(p_value != null);
                    if (p_value != null)
                    {
                        W.Write(p_value);
                    }
                    return p_value;
                default:
                    return R.ReadBoolean() ? R.ReadString() : null;
            }
        }

        // --- type tokens ---
        //
        // A type is written as a token: the index of the type table, or,
        // the first time a type is seen, a negative token followed by its
        // name. The reader's table therefore fills in the same order the
        // writer's did.
        public int TypeToken(Type p_type)
        {
            // Assembly-qualified names let Type.GetType find types outside the calling assembly
            // when reading.
            string full = p_type.AssemblyQualifiedName ?? p_type.FullName;
            // Hashing writes and mixes nothing here, so an object's runtime type is not part of
            // the hash; only its field values are.
            if (Mode == Mode.Hash)
            {
                return 0;
            }
            if (Mode == Mode.Write)
            {
                int index;
                if (!TypeIndex.TryGetValue(full, out index))
                {
                    index = Types.Count;
                    Types.Add(full);
                    TypeIndex[full] = index;
                    // A first sighting writes -1 - index followed by the name, so the first new
                    // type is token -1 and the second is -2. A repeated type writes its plain
                    // index, which is 0 or above.
                    W.Write(-1 - index);
                    W.Write(full);
                }
                else
                {
                    W.Write(index);
                }
                return index;
            }
            // The reader does not decode the negative number. It relies on new types arriving in
            // the same order, so appending the name gives the same index the writer used.
            int token = R.ReadInt32();
            if (token < 0)
            {
                Types.Add(R.ReadString());
                return Types.Count - 1;
            }
            return token;
        }

        /// <summary>
        /// Returns null for a token out of range or a name that Type.GetType cannot resolve, since
        /// throwOnError is false. Reference turns that null into an InvalidDataException.
        /// </summary>
        public Type TypeOf(int p_token)
        {
            if (p_token < 0 || p_token >= Types.Count)
            {
                return null;
            }
            return Type.GetType(Types[p_token], false);
        }
    }

    // --- values ---

    static object Walk(Walker p_w, object p_value, Type p_type, string p_path)
    {
        // Dispatches one value by its declared type. An enum travels as its number: a value 3 of
        // any enum writes 3L and reads back through Enum.ToObject.
        if (p_type.IsEnum)
        {
            long number = p_w.Int(p_value != null ? Convert.ToInt64(p_value) : 0L);
            if (p_w.Mode != Mode.Read)
            {
                return p_value;
            }
            return Enum.ToObject(p_type, number);
        }
        if (p_type.IsPrimitive)
        {
            return Primitive(p_w, p_value, p_type);
        }
        if (p_type == typeof(string))
        {
            return p_w.Str((string)p_value);
        }
        // Decimal is handed back unchanged in every mode, so it is neither hashed nor captured.
        if (p_type == typeof(decimal))
        {
            return p_value;
        }
        // This case is reached for values whose declared type FieldsOf never filtered, such as
        // array elements or list items; they too are handed back unchanged.
        if (Skipped(p_type))
        {
            return p_value;
        }
        if (p_type.IsValueType)
        {
            // A boxed Nullable is either null or the underlying value, so presence is walked as a
            // Bool and then the underlying type is walked. Reading a false flag yields null,
            // whatever the live value was.
            Type underlying = Nullable.GetUnderlyingType(p_type);
            if (underlying != null)
            {
                if (!p_w.Bool(p_value != null))
                {
                    return null;
                }
                return Walk(p_w, p_value ?? Activator.CreateInstance(underlying), underlying, p_path);
            }
            // A struct is walked field by field on a box. In Read the fields are set on that box,
            // and the box is returned for the caller to store back. A null value, as for a fresh
            // element, starts from a default instance.
            object boxed = p_value ?? Activator.CreateInstance(p_type);
            foreach (FieldInfo field in FieldsOf(p_type))
            {
                object value = Walk(p_w, field.GetValue(boxed), field.FieldType, p_path);
                if (p_w.Mode == Mode.Read)
                {
                    field.SetValue(boxed, value);
                }
            }
            return boxed;
        }
        // Everything else is a reference type and gets identity tracking.
        return Reference(p_w, p_value, p_type, p_path);
    }

    /// <summary>
    /// Floats and doubles go through Float, bools through Bool, and every other primitive through
    /// Int as a long. In Hash and Write the original box is returned, so no conversion can alter
    /// it.
    /// </summary>
    static object Primitive(Walker p_w, object p_value, Type p_type)
    {
        if (p_type == typeof(float))
        {
            double single = p_w.Float(p_value != null ? (float)p_value : 0f);
            if (p_w.Mode != Mode.Read)
            {
                return p_value;
            }
            return (float)single;
        }
        if (p_type == typeof(double))
        {
            double number = p_w.Float(p_value != null ? (double)p_value : 0d);
            if (p_w.Mode != Mode.Read)
            {
                return p_value;
            }
            return number;
        }
        if (p_type == typeof(bool))
        {
            bool flag = p_w.Bool(p_value != null && (bool)p_value);
            if (p_w.Mode != Mode.Read)
            {
                return p_value;
            }
            return flag;
        }
        // A ulong is cast bit for bit because Convert.ToInt64 would overflow above long.MaxValue,
        // and a char goes as its code. For example, ulong.MaxValue travels as -1 and is cast back
        // to ulong.MaxValue on read.
        long raw = p_value == null ? 0L
            : p_type == typeof(ulong) ? (long)(ulong)p_value
            : p_type == typeof(char) ? (char)p_value
            : Convert.ToInt64(p_value);
        long read = p_w.Int(raw);
        if (p_w.Mode != Mode.Read)
        {
            return p_value;
        }
        if (p_type == typeof(ulong))
        {
            return (ulong)read;
        }
        if (p_type == typeof(char))
        {
            return (char)read;
        }
        // Narrows the long back to the field's own type, so 200L becomes a byte of 200.
        return Convert.ChangeType(read, p_type);
    }

    // A reference is tagged: 0 null, 1 a new object with its type and
    // contents, 2 an object already numbered, 3 left standing (opaque, or
    // a registered root reached from elsewhere).
    static object Reference(Walker p_w, object p_value, Type p_type, string p_path)
    {
        // Both the runtime type and the declared type are checked. A field declared as an opaque
        // type stays standing even when it holds a subclass, and an object-typed field holding an
        // opaque value also stays standing.
        string key = TypeKey(p_value != null ? p_value.GetType() : p_type);
        bool opaque = Opaque.Contains(key) || Opaque.Contains(TypeKey(p_type));
        if (p_w.Mode != Mode.Read)
        {
            if (p_value == null)
            {
                p_w.Int(0);
                return null;
            }
            if (opaque)
            {
                p_w.Int(3);
                return p_value;
            }
            int id;
            // The object is already numbered, either as a root from Number or as an object met
            // earlier in this walk, so only its id goes out.
            if (p_w.Ids.TryGetValue(p_value, out id))
            {
                p_w.Int(2);
                p_w.Int(id);
                return p_value;
            }
            // A root-type object that Number did not register, such as a shot the hash leaves out,
            // is left standing rather than copied as a new object.
            if (IsRegisteredType(p_value.GetType()))
            {
                p_w.Int(3);
                return p_value;
            }
            // Tag 1 writes the type token and registers the object before its contents, so a cycle
            // leading back to it meets tag 2 instead of recursing without end.
            p_w.Int(1);
            p_w.TypeToken(p_value.GetType());
            p_w.Register(p_value);
            Contents(p_w, p_value, p_value.GetType(), p_path);
            return p_value;
        }
        // Read mode consumes the tag; the 0 passed in is only a placeholder.
        long tag = p_w.Int(0);
        switch (tag)
        {
            case 0:
                return null;
            case 2:
                int index = (int)p_w.Int(0);
                // An id resolves only if its slot exists and holds an object of the field's type.
                // Otherwise the live value is kept and the miss is counted.
                if (index >= 0 && index < p_w.Objects.Count && p_type.IsInstanceOfType(p_w.Objects[index]))
                {
                    return p_w.Objects[index];
                }
                p_w.Note(string.Format("{0}: reference {1} unresolved", p_path, index));
                return p_value;
            // Tag 3 keeps whatever object the field already points at.
            case 3:
                return p_value;
        }
        // Any other tag is treated as a new object. The typeof(object) argument is unused when
        // reading.
        Type type = p_w.TypeOf(p_w.TypeToken(typeof(object)));
        if (type == null)
        {
            p_w.Note(p_path + ": unknown type");
            throw new InvalidDataException("SimState: unknown type at " + p_path);
        }
        object target = p_value;
        // The live object is reused only when its runtime type exactly matches the stored one and
        // the type is not in FreshOnRead. Otherwise Make builds a new one, or returns null for
        // arrays, which Contents then allocates.
        if (target == null || target.GetType() != type || FreshOnRead.Contains(TypeKey(type)))
        {
            target = Make(p_w, type, p_path);
        }
        // The slot is claimed before Contents runs, so this object gets the id the writer gave it
        // when registering, and ids handed out inside Contents follow it as they did on the
        // writer's side. The slot is overwritten afterwards because Contents may return a
        // different object, such as a new or resized array.
        int slot = p_w.Objects.Count;
        p_w.Objects.Add(target);
        object result = Contents(p_w, target, type, p_path);
        p_w.Objects[slot] = result;
        if (result != null)
        {
            p_w.Ids[result] = slot;
        }
        return result;
    }

    // --- walking ---

    static readonly string[] WorldFields =
    {
        "Navs", "Players", "Statics", "GameThings", "teams", "currentObjective",
        "objectiveAnnounced", "missions", "objectiveCount", "mercsStackWord",
    };

    // Types whose static fields are walked.
    static readonly Type[] StaticTypes =
    {
        typeof(Combat), typeof(Effects), typeof(Shots), typeof(StarOrders),
        typeof(Targeting), typeof(MechPilot), typeof(SceneModel), typeof(ShapeCollision),
        typeof(Debris),
    };

    /// <summary>
    /// Must match the length of GroupNames and the case labels 0 to 8 in WalkGroup.
    /// </summary>
    public const int GroupCount = 9;
    public static readonly string[] GroupNames =
    {
        "clock+random", "statics", "world", "mechs", "shots", "effects",
        "motion+tasks", "shapes", "nodes",
    };

    // Groups hashed only on full steps: world, shapes and nodes.
    static bool IsFullOnly(int p_group)
    {
        // These groups are skipped on steps that are not multiples of FullEvery, and their group
        // hash is then reported as 0.
        return p_group == 2 || p_group == 7 || p_group == 8;
    }

    // The roots the walk starts from. Built fresh per pass: the mech
    // list, player records and map nodes are collected in a fixed
    // order -- the same walk the snapshot wire takes.
    sealed class RootSet
    {
        /// <summary>
        /// World may be null. Roots fills the other lists fresh on each call, while Nodes and
        /// Shapes point at the shared cached orders.
        /// </summary>
        public SceneModel World;
        public readonly List<MechPilot> Mechs = new List<MechPilot>();
        public readonly List<SceneModel.Player> Players = new List<SceneModel.Player>();
        public readonly List<MotionPlayer> Motions = new List<MotionPlayer>();
        public List<SimNode> Nodes;
        public List<CollisionShape> Shapes;
    }

    // Scene nodes sorted by hierarchy path, rebuilt when the node count
    // changes.
    static List<SimNode> s_nodeOrder;
    /// <summary>
    /// Starting at -1 forces the first Roots call to build the order.
    /// </summary>
    static int s_nodeCount = -1;

    // collider shapes sorted by mesh path + kind + owner + part, so pool
    // order cannot change the walk
    static List<CollisionShape> s_shapeOrder;
    static int s_shapeCount = -1;

    /// <summary>
    /// Drops both cached orders so the next Roots call sorts again. Without this call, the caches
    /// are rebuilt only when a count changes, so nodes or shapes replaced at an equal count keep
    /// the old order.
    /// </summary>
    public static void ResetOrders()
    {
        s_nodeOrder = null;
        s_nodeCount = -1;
        s_shapeOrder = null;
        s_shapeCount = -1;
    }

    /// <summary>
    /// Builds a root-first path from name#siblingIndex pairs; the sibling index tells apart
    /// children that share a name. For example, "Gun" at index 2 under a root "Mech" at index 0
    /// gives "Mech#0/Gun#2". A null transform gives "", which sorts first.
    /// </summary>
    static string PathOf(Transform p_transform)
    {
        if (p_transform == null)
        {
            return "";
        }
        List<string> parts = new List<string>();
        for (Transform at = p_transform; at != null; at = at.parent)
        {
            parts.Add(at.name + "#" + at.GetSiblingIndex());
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    static RootSet Roots()
    {
        // Mechs keep the order Combat.Mechs gives, with null entries dropped. That order becomes
        // both the group 3 walk order and the id order.
        RootSet roots = new RootSet { World = Combat.World };
        if (roots.World != null)
        {
            roots.Players.AddRange(roots.World.Players);
        }
        foreach (MechPilot mech in Combat.Mechs)
        {
            if (mech != null)
            {
                roots.Mechs.Add(mech);
            }
        }
        roots.Motions.AddRange(SimLoop.Players);
        int nodes = SimNodes.Count;
        // The sorted node list is reused across passes, so the walk does not follow the registry's
        // own enumeration order.
        if (s_nodeOrder == null || nodes != s_nodeCount)
        {
            List<KeyValuePair<string, SimNode>> keyed = new List<KeyValuePair<string, SimNode>>();
            foreach (SimNode node in SimNodes.All)
            {
                keyed.Add(new KeyValuePair<string, SimNode>(PathOf(node.Transform), node));
            }
            keyed.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            s_nodeOrder = keyed.ConvertAll(k => k.Value);
            s_nodeCount = nodes;
        }
        roots.Nodes = s_nodeOrder;
        List<CollisionShape> raw = new List<CollisionShape>();
        foreach (CollisionShape shape in ShapeCollision.AllShapes)
        {
            raw.Add(shape);
        }
        // Shapes use the same count-based rebuild as nodes, with a key joining mesh path, kind,
        // owner and part id by colons.
        if (s_shapeOrder == null || raw.Count != s_shapeCount)
        {
            List<KeyValuePair<string, CollisionShape>> keyed = new List<KeyValuePair<string, CollisionShape>>();
            foreach (CollisionShape shape in raw)
            {
                keyed.Add(new KeyValuePair<string, CollisionShape>(
                    PathOf(shape.Mesh) + ":" + shape.Kind + ":" + shape.Owner + ":" + shape.PartId, shape));
            }
            keyed.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
            s_shapeOrder = keyed.ConvertAll(k => k.Value);
            s_shapeCount = raw.Count;
        }
        roots.Shapes = s_shapeOrder;
        return roots;
    }

    /// <summary>
    /// Registers the roots in a fixed order so ids line up between writer and reader: world,
    /// players, mechs, shot slots, effects, motions, shapes, nodes. With a world and two players,
    /// the players get ids 1 and 2 and the first mech gets 3; with no world, the players start at
    /// 0. Objects reached later in the walk take ids after these.
    /// </summary>
    static void Number(Walker p_w, RootSet p_roots)
    {
        p_w.Register(p_roots.World);
        foreach (SceneModel.Player player in p_roots.Players)
        {
            p_w.Register(player);
        }
        foreach (MechPilot mech in p_roots.Mechs)
        {
            p_w.Register(mech);
        }
        for (int index = 0; index < Shots.g_shots.Length; index++)
        {
            // hash passes number only the shots the shot table hashes
            if (p_w.Mode != Mode.Hash || Shots.g_shots[index] == null || Shots.Hashed(index))
            {
                p_w.Register(Shots.g_shots[index]);
            }
        }
        foreach (Effects.Effect effect in Effects.g_effects)
        {
            p_w.Register(effect);
        }
        foreach (MotionPlayer motion in p_roots.Motions)
        {
            p_w.Register(motion);
        }
        foreach (CollisionShape shape in p_roots.Shapes)
        {
            p_w.Register(shape);
        }
        foreach (SimNode node in p_roots.Nodes)
        {
            p_w.Register(node);
        }
    }

    // --- concrete cases ---

    static bool IsRegisteredType(Type p_type)
    {
        // An exact-type test for the kinds Number registers as roots. Reference uses it to leave
        // unnumbered instances standing, and dictionaries and sets keyed or filled with these
        // types are not walked.
        return p_type == typeof(MechPilot) || p_type == typeof(SceneModel) || p_type == typeof(SceneModel.Player)
            || p_type == typeof(Shot) || p_type == typeof(Effects.Effect)
            || p_type == typeof(SimNode) || p_type == typeof(MotionPlayer)
            || p_type == typeof(CollisionShape);
    }

    /// <summary>
    /// Walks one group in any mode. Every count, flag and marker a case writes must sit where the
    /// reader consumes it, so each case must read exactly what it writes.
    /// </summary>
    static void WalkGroup(Walker p_w, RootSet p_roots, int p_group)
    {
        switch (p_group)
        {
            case 0:
                // Group 0 walks the clock and then each random index. How many indexes are walked
                // comes from the live array's length, which is not stored, so both sides need the
                // same length.
                int time = (int)p_w.Int(SimClock.Current);
                if (p_w.Mode == Mode.Read)
                {
                    SimClock.SetCurrent(time);
                }
                Unity.Collections.NativeArray<int> indexes = SimRandom.Indexes;
                for (int index = 0; index < indexes.Length; index++)
                {
                    int value = (int)p_w.Int(indexes[index]);
                    if (p_w.Mode == Mode.Read)
                    {
                        // A NativeArray is a view over native memory, so setting an element
                        // through this local copy updates the shared buffer.
                        indexes[index] = value;
                    }
                }
                break;
            case 1:
                // Group 1 walks the statics of each holder, in the order of StaticTypes.
                foreach (Type type in StaticTypes)
                {
                    WalkStatics(p_w, type);
                }
                break;
            case 2:
                SceneModel world = p_roots.World;
                // A presence flag goes first, then the fields in WorldFields order. A name that
                // SceneModel lacks is skipped on both sides alike. Readonly fields are walked, so
                // their contents change in place, but they are not reassigned.
                p_w.Bool(world != null);
                if (world != null)
                {
                    foreach (string name in WorldFields)
                    {
                        FieldInfo field = typeof(SceneModel).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                        if (field == null)
                        {
                            continue;
                        }
                        object value = Walk(p_w, field.GetValue(world), field.FieldType, "World." + name);
                        if (p_w.Mode == Mode.Read && !field.IsInitOnly)
                        {
                            field.SetValue(world, value);
                        }
                    }
                }
                break;
            case 3:
                // Records follow references: the record reached from a
                // mech field and a player teams entry is one object.
                // Keyed so count/order drift reports which mech.
                p_w.Int(p_roots.Mechs.Count);
                foreach (MechPilot mech in p_roots.Mechs)
                {
                    // On read, the mech count and each player index are consumed and discarded;
                    // Read has already checked the root counts.
                    p_w.Int(mech.Player.Index);
                    // Contents is called directly because Reference would stop at tag 2 for a mech
                    // that Number already registered.
                    Contents(p_w, mech, typeof(MechPilot), "Mech" + mech.Player.Index);
                    PlayerContents(p_w, mech.Player);
                }
                break;
            case 4:
                for (int index = 0; index < Shots.g_shots.Length; index++)
                {
                    Shot shot = Shots.g_shots[index];
                    // In Hash mode, a slot that Shots.Hashed rejects is left out completely, with
                    // no presence flag, matching Number, which did not register it either.
                    if (p_w.Mode == Mode.Hash && shot != null && !Shots.Hashed(index))
                    {
                        continue;
                    }
                    // Each slot gets a presence flag. Read depends on Shots.MatchSlots having
                    // already made the live occupancy match.
                    p_w.Bool(shot != null);
                    if (shot != null)
                    {
                        Contents(p_w, shot, typeof(Shot), "Shot" + index);
                    }
                }
                break;
            case 5:
                for (int index = 0; index < Effects.g_effects.Length; index++)
                {
                    Effects.Effect effect = Effects.g_effects[index];
                    p_w.Bool(effect != null);
                    if (effect != null)
                    {
                        Contents(p_w, effect, typeof(Effects.Effect), "Effect" + index);
                    }
                }
                break;
            case 6:
                p_w.Int(p_roots.Motions.Count);
                foreach (MotionPlayer motion in p_roots.Motions)
                {
                    Contents(p_w, motion, typeof(MotionPlayer), "Motion" + motion.Index);
                }
                // The detached task list is walked through Contents directly after the motions, so
                // the list itself is given no id.
                Contents(p_w, SimLoop.DetachedTasks, typeof(TimedTaskList), "DetachedTasks");
                break;
            case 7:
                // Shapes first, then the registered colliders by their ids;
                // a snapshot maps the ids back when it restores.
                p_w.Int(p_roots.Shapes.Count);
                for (int index = 0; index < p_roots.Shapes.Count; index++)
                {
                    Contents(p_w, p_roots.Shapes[index], typeof(CollisionShape), "Shape" + index);
                }
                List<int> colliders = new List<int>();
                // Only colliders that have an id are listed, in ShapeCollision.Colliders order. In
                // Hash mode this puts both the collider set and its order into the hash.
                foreach (CollisionShape shape in ShapeCollision.Colliders)
                {
                    int id;
                    if (p_w.Ids.TryGetValue(shape, out id))
                    {
                        colliders.Add(id);
                    }
                }
                // In Read, the count comes from the stream and the live collider list only
                // supplies ignored placeholders. Each id is looked up in Objects and kept only if
                // it holds a CollisionShape.
                int restored = (int)p_w.Int(colliders.Count);
                List<CollisionShape> items = new List<CollisionShape>();
                for (int index = 0; index < restored; index++)
                {
                    int idx = (int)p_w.Int(index < colliders.Count ? colliders[index] : 0);
                    if (p_w.Mode == Mode.Read && idx >= 0 && idx < p_w.Objects.Count && p_w.Objects[idx] is CollisionShape)
                    {
                        items.Add((CollisionShape)p_w.Objects[idx]);
                    }
                }
                if (p_w.Mode == Mode.Read)
                {
                    // The resolved shapes are passed on in stream order.
                    ShapeCollision.RestoreColliders(items);
                }
                break;
            case 8:
                // Group 8 walks the nodes in their cached path order.
                p_w.Int(p_roots.Nodes.Count);
                for (int index = 0; index < p_roots.Nodes.Count; index++)
                {
                    Contents(p_w, p_roots.Nodes[index], typeof(SimNode), "Node" + index);
                }
                break;
        }
    }

    /// <summary>
    /// A player is a registered root, so its fields are walked directly; going through Reference
    /// would only write its id.
    /// </summary>
    static void PlayerContents(Walker p_w, SceneModel.Player p_player)
    {
        Contents(p_w, p_player, typeof(SceneModel.Player), "Player" + p_player.Index);
    }

    // The hash of everything, with the per-group hashes put into
    // p_groups when one is given. Groups that are hashed only on full
    // steps count as 0 on the others.
    public static ulong Hash(int p_step, ulong[] p_groups)
    {
        // The roots are numbered once, and then every group is walked on the same Walker, so
        // objects first reached in an early group keep their id in later groups. Each group starts
        // from the FNV offset plus its group number, so two groups with equal contents still hash
        // apart.
        RootSet roots = Roots();
        Walker w = new Walker { Mode = Mode.Hash };
        Number(w, roots);
        // With FullEvery at 10, steps 0, 10 and 20 are full. On step 13, groups 2, 7 and 8 are
        // skipped and enter the total as 0. Skipping them also skips the ids they would have
        // handed out, so later groups can number objects differently on full and partial steps.
        bool full = p_step % FullEvery == 0;
        ulong combined = 14695981039346656037UL;
        for (int group = 0; group < GroupCount; group++)
        {
            ulong value = 0;
            if (full || !IsFullOnly(group))
            {
                w.Hash = 14695981039346656037UL + (ulong)group;
                WalkGroup(w, roots, group);
                value = w.Hash;
            }
            if (p_groups != null && group < p_groups.Length)
            {
                p_groups[group] = value;
            }
            // The group hashes are folded together with the same FNV step as Mix, in group order.
            combined = (combined ^ value) * 1099511628211UL;
        }
        return combined;
    }

    public const int FullEvery = 10;

    // Labelled root subtree hashes inside one group, for finding where
    // two sessions differ: one per mech, shot, effect or node, or one
    // for the whole group otherwise.
    public static List<(string, ulong)> RootHashes(int p_group)
    {
        // Builds its own Walker and numbering and walks every earlier group, including the
        // full-only ones, to assign ids. It then samples the requested group. Each sample restarts
        // from the plain FNV offset without the group number Hash adds, so a whole-group sample
        // here does not equal that group's value from Hash.
        Walker w = new Walker { Mode = Mode.Hash };
        RootSet roots = Roots();
        Number(w, roots);
        List<(string, ulong)> result = new List<(string, ulong)>();
        // Sample runs the walk immediately and records the hash it leaves, so a lambda capturing
        // the loop index sees the current value.
        Action<string, Action> Sample = delegate (string label, Action walk)
        {
            w.Hash = 14695981039346656037UL;
            walk();
            result.Add((label, w.Hash));
        };
        // The groups before this one are walked first, so what they reach
        // is numbered as in a full hash.
        for (int group = 0; group < p_group; group++)
        {
            WalkGroup(w, roots, group);
        }
        switch (p_group)
        {
            case 3:
                foreach (MechPilot mech in roots.Mechs)
                {
                    // A mech's sample covers the mech and its player together, as group 3 walks
                    // them.
                    Sample("mech " + mech.Player.Index + " (" + mech.Player.Name + ")", () => {
                        Contents(w, mech, typeof(MechPilot), "");
                        PlayerContents(w, mech.Player);
                    });
                }
                break;
            case 4:
                // Every non-null slot is sampled here, whatever Shots.Hashed says.
                for (int index = 0; index < Shots.g_shots.Length; index++)
                {
                    if (Shots.g_shots[index] == null)
                    {
                        continue;
                    }
                    Sample("shot " + index, () => Contents(w, Shots.g_shots[index], typeof(Shot), ""));
                }
                break;
            case 5:
                for (int index = 0; index < Effects.g_effects.Length; index++)
                {
                    if (Effects.g_effects[index] == null)
                    {
                        continue;
                    }
                    Sample("effect " + index, () => Contents(w, Effects.g_effects[index], typeof(Effects.Effect), ""));
                }
                break;
            case 8:
                // Named by transform rather than registration index.
                foreach (SimNode node in roots.Nodes)
                {
                    // Labels use only the transform name, so nodes that share a name produce equal
                    // labels.
                    Sample("node " + (node.Transform != null ? node.Transform.name : "?"), () => Contents(w, node, typeof(SimNode), ""));
                }
                break;
            default:
                // Groups 0, 1, 2, 6 and 7 are sampled as a whole under their GroupNames entry.
                Sample(GroupNames[p_group], () => WalkGroup(w, roots, p_group));
                break;
        }
        return result;
    }

    // For diagnostics: the hash of one labelled root in a group.
    public static string Describe(int p_group, string p_label)
    {
        // Appends the label and a 16-digit hex hash for every sample whose label matches exactly,
        // with no separator between them. No match gives an empty string.
        StringBuilder text = new StringBuilder();
        foreach ((string, ulong) sample in RootHashes(p_group))
        {
            if (sample.Item1 == p_label)
            {
                text.Append(sample.Item1).Append(' ').Append(sample.Item2.ToString("x16"));
            }
        }
        return text.ToString();
    }

    // --- snapshot ---

    const int Magic = unchecked((int)0x4D4B5353); // "MKSS"

    // Snapshot only: every group, regardless of cadence.
    public static byte[] Write()
    {
        // Layout: the magic number, four root counts, the shot slot count with each slot's shot
        // type (-1 when empty), the effect slot count with occupancy flags, then for each group a
        // marker 0x47000000 | group followed by that group's walk. Group 3's marker, for example,
        // is 0x47000003.
        RootSet roots = Roots();
        using (MemoryStream stream = new MemoryStream())
        {
            // leaveOpen keeps the memory stream usable after the writer is disposed. Disposing the
            // writer flushes it before WriteTo reads the buffer.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                Walker w = new Walker { Mode = Mode.Write, W = writer };
                writer.Write(Magic);
                // The roots a mismatch could have come from.
                writer.Write(roots.Mechs.Count);
                writer.Write(roots.Nodes.Count);
                writer.Write(roots.Shapes.Count);
                writer.Write(roots.Motions.Count);
                writer.Write(Shots.g_shots.Length);
                // Which shot slots were occupied, so a reader can claim the
                // same ones before the walk runs.
                foreach (Shot shot in Shots.g_shots)
                {
                    writer.Write(shot != null ? shot.Type : -1);
                }
                // Which effect slots were occupied, for the same reason.
                writer.Write(Effects.g_effects.Length);
                foreach (Effects.Effect effect in Effects.g_effects)
                {
                    writer.Write(effect != null);
                }
                // Roots are numbered after the header, mirroring Read, where slot matching has to
                // happen before numbering.
                Number(w, roots);
                for (int group = 0; group < GroupCount; group++)
                {
                    writer.Write(unchecked(0x47000000 | group));
                    WalkGroup(w, roots, group);
                }
            }
            // Deflate after walking: compression is only in the snapshot's
            // bytes, never in any derived value.
            using (MemoryStream packed = new MemoryStream())
            {
                // The deflate stream is disposed before ToArray so its final block reaches packed;
                // leaveOpen keeps packed readable afterwards.
                using (DeflateStream deflate = new DeflateStream(packed, System.IO.Compression.CompressionLevel.Fastest, true))
                {
                    stream.WriteTo(deflate);
                }
                return packed.ToArray();
            }
        }
    }

    // Reads a snapshot over the current objects in place. Root count
    // differences fail the read; references that do not resolve are left
    // standing and reported in Mismatches.
    public static bool Read(byte[] p_snapshot, out string p_problem)
    {
        p_problem = null;
        RootSet roots = Roots();
        using (MemoryStream packed = new MemoryStream(p_snapshot))
        using (DeflateStream deflate = new DeflateStream(packed, CompressionMode.Decompress))
        using (MemoryStream stream = new MemoryStream())
        {
            // The whole snapshot is inflated into memory first, so the reader works on a plain
            // in-memory stream.
            deflate.CopyTo(stream);
            stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(stream))
            {
                if (reader.ReadInt32() != Magic)
                {
                    p_problem = "not a snapshot";
                    return false;
                }
                int mechCount = reader.ReadInt32();
                int nodeCount = reader.ReadInt32();
                int shapeCount = reader.ReadInt32();
                int motionCount = reader.ReadInt32();
                // Only root counts are compared here. Shot and effect slots are reconciled by
                // MatchSlots instead.
                if (mechCount != roots.Mechs.Count || nodeCount != roots.Nodes.Count || shapeCount != roots.Shapes.Count
                    || motionCount != roots.Motions.Count)
                {
                    p_problem = "roots differ: mechs " + mechCount + "/" + roots.Mechs.Count + ", nodes " + nodeCount
                        + "/" + roots.Nodes.Count + ", shapes " + shapeCount + "/" + roots.Shapes.Count
                        + ", motions " + motionCount + "/" + roots.Motions.Count;
                    return false;
                }
                int shotSlots = reader.ReadInt32();
                int[] kinds = new int[shotSlots];
                for (int slot = 0; slot < shotSlots; slot++)
                {
                    kinds[slot] = reader.ReadInt32();
                }
                // Slots are matched before Number so the reader registers the same shots and
                // effects, in the same slot order, as the writer did.
                Shots.MatchSlots(kinds);
                bool[] effects = new bool[reader.ReadInt32()];
                for (int slot = 0; slot < effects.Length; slot++)
                {
                    effects[slot] = reader.ReadBoolean();
                }
                Effects.MatchSlots(effects);
                Walker w = new Walker { Mode = Mode.Read, R = reader };
                Number(w, roots);
                // Group markers catch a walk that has drifted. If a group consumes more or fewer
                // values than were written, the next marker will not match.
                try
                {
                    for (int group = 0; group < GroupCount; group++)
                    {
                        if (reader.ReadInt32() != unchecked(0x47000000 | group))
                        {
                            throw new InvalidDataException("group " + group + " out of step");
                        }
                        WalkGroup(w, roots, group);
                    }
                }
                catch (Exception problem) when (problem is InvalidDataException || problem is EndOfStreamException || problem is InvalidCastException)
                {
                    // Only data-shaped failures become a false result; other exceptions propagate.
                    // Groups read before a failure remain applied to the live objects.
                    p_problem = problem.Message;
                    return false;
                }
                // Move the node version on, then let nodes and mechs catch
                // up with what was read.
                SimNodes.Version++;
                // Nodes are shown and mechs updated only after every group has been read, so both
                // see the fully restored state.
                foreach (SimNode node in roots.Nodes)
                {
                    node.Show();
                }
                foreach (MechPilot mech in roots.Mechs)
                {
                    mech.AfterSnapshot();
                }
                // Unresolved references and uncovered collections do not fail the read. They are
                // logged once here, naming the first one.
                if (w.Mismatches > 0)
                {
                    Debug.LogWarning("SimState: snapshot loaded with " + w.Mismatches + " mismatches (first: "
                        + w.FirstMismatch + "), " + w.Made + " objects made");
                }
                return true;
            }
        }
    }

    // An object for a type read from a snapshot: through its
    // parameterless constructor when it has one, else uninitialized.
    // Arrays are made by the contents walk.
    static object Make(Walker p_w, Type p_type, string p_path)
    {
        // Arrays come back as null because their length is known only once Contents reads it.
        if (p_type.IsArray)
        {
            return null;
        }
        // Made counts only the non-array objects created.
        p_w.Made++;
        try
        {
            ConstructorInfo constructor = p_type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            // Private parameterless constructors are used too. Without one, GetUninitializedObject
            // gives an instance with zeroed fields and no constructor run.
            return constructor != null ? constructor.Invoke(null) : FormatterServices.GetUninitializedObject(p_type);
        }
        catch (Exception)
        {
            // If the constructor throws, the uninitialized instance is used instead.
            return FormatterServices.GetUninitializedObject(p_type);
        }
    }

    // --- contents ---

    static object Contents(Walker p_w, object p_target, Type p_type, string p_path)
    {
        // Walks an object's contents: arrays first, then List, Dictionary and HashSet, then any
        // other type field by field. It returns the object the caller should store, which differs
        // from p_target when an array had to be created or resized.
        if (p_type.IsArray)
        {
            Type element = p_type.GetElementType();
            Array array = p_target as Array;
            if (p_type.GetArrayRank() > 1)
            {
                return GridContents(p_w, array, element, p_type.GetArrayRank(), p_path);
            }
            // If a live array has 4 elements and the stored length is 6, a new 6-element array is
            // made holding the 4 old elements as targets for reuse, and then all 6 are walked.
            int length = (int)p_w.Int(array != null ? array.Length : 0);
            if (p_w.Mode == Mode.Read && (array == null || array.Length != length))
            {
                Array resized = Array.CreateInstance(element, length);
                if (array != null)
                {
                    Array.Copy(array, resized, Math.Min(length, array.Length));
                }
                array = resized;
            }
            for (int index = 0; index < length; index++)
            {
                object value = Walk(p_w, array.GetValue(index), element, p_path);
                if (p_w.Mode == Mode.Read)
                {
                    array.SetValue(value, index);
                }
            }
            return array;
        }
        if (p_type.IsGenericType)
        {
            Type definition = p_type.GetGenericTypeDefinition();
            Type[] arguments = p_type.GetGenericArguments();
            if (definition == typeof(List<>))
            {
                return ListContents(p_w, (IList)p_target, arguments[0], p_path);
            }
            if (definition == typeof(Dictionary<,>))
            {
                return DictionaryContents(p_w, (IDictionary)p_target, arguments[0], arguments[1], p_path);
            }
            if (definition == typeof(HashSet<>))
            {
                return SetContents(p_w, p_target, arguments[0], p_path);
            }
            // Other System.Collections.Generic types, such as a Queue or Stack, are not walked in
            // any mode. Each one met counts as a mismatch, and the live object stays as it is.
            if (definition.Namespace == "System.Collections.Generic")
            {
                p_w.Note(p_path + ": " + p_type.Name + " not covered");
                return p_target;
            }
        }
        // Any other generic type, such as a user class, falls through to this field walk.
        foreach (FieldInfo field in FieldsOf(p_type))
        {
            object value = Walk(p_w, field.GetValue(p_target), field.FieldType, p_path + "." + field.Name);
            if (p_w.Mode == Mode.Read)
            {
                field.SetValue(p_target, value);
            }
        }
        return p_target;
    }

    // Arrays of more than one dimension: the lengths, then the elements
    // in row-major order.
    static object GridContents(Walker p_w, Array p_array, Type p_element, int p_rank, string p_path)
    {
        // fits records whether the live array already has every stored length. In Read, an array
        // that does not fit is replaced by a fresh one, and no elements are copied.
        int[] lengths = new int[p_rank];
        bool fits = p_array != null;
        for (int dimension = 0; dimension < p_rank; dimension++)
        {
            lengths[dimension] = (int)p_w.Int(p_array != null ? p_array.GetLength(dimension) : 0);
            if (p_array != null && p_array.GetLength(dimension) != lengths[dimension])
            {
                fits = false;
            }
        }
        Array grid = p_array;
        if (p_w.Mode == Mode.Read && !fits)
        {
            grid = Array.CreateInstance(p_element, lengths);
        }
        int[] at = new int[p_rank];
        // A dimension of length 0 makes count 0, so the loop below never divides by zero.
        int count = grid != null ? grid.Length : 0;
        for (int index = 0; index < count; index++)
        {
            // Converts the flat index into coordinates with the last dimension moving fastest.
            // With lengths [2, 3] and index 4, 4 % 3 = 1 leaves rest 1, and 1 % 2 = 1, so at = [1,
            // 1].
            int rest = index;
            for (int dimension = p_rank - 1; dimension >= 0; dimension--)
            {
                at[dimension] = rest % lengths[dimension];
                rest /= lengths[dimension];
            }
            object value = Walk(p_w, grid.GetValue(at), p_element, p_path);
            if (p_w.Mode == Mode.Read)
            {
                grid.SetValue(value, at);
            }
        }
        return grid;
    }

    static object ListContents(Walker p_w, IList p_list, Type p_element, string p_path)
    {
        // When the list is null, nothing beyond the count is walked.
        int count = (int)p_w.Int(p_list != null ? p_list.Count : 0);
        if (p_list == null)
        {
            return null;
        }
        // Read overwrites existing slots, appends past the live end and then trims. For a live
        // list of 5 and a stored count of 3, the first 3 items serve as targets and the last 2 are
        // removed.
        for (int index = 0; index < count; index++)
        {
            object item = index < p_list.Count ? p_list[index] : null;
            object value = Walk(p_w, item, p_element, p_path + "[" + index + "]");
            if (p_w.Mode == Mode.Read)
            {
                if (index < p_list.Count)
                {
                    p_list[index] = value;
                }
                else
                {
                    p_list.Add(value);
                }
            }
        }
        if (p_w.Mode == Mode.Read)
        {
            while (p_list.Count > count)
            {
                p_list.RemoveAt(p_list.Count - 1);
            }
        }
        return p_list;
    }

    // Keys in a fixed order where they can be compared.
    static IEnumerable<object> Sorted(IEnumerable p_keys)
    {
        // Comparable keys of the same type are ordered by CompareTo, so hashing and writing do not
        // follow insertion order. Pairs that are not comparable count as equal.
        List<object> keys = new List<object>();
        foreach (object key in p_keys)
        {
            keys.Add(key);
        }
        keys.Sort((object a, object b) =>
        {
            IComparable comparable = a as IComparable;
            if (comparable == null || b == null || a.GetType() != b.GetType())
            {
                return 0;
            }
            return comparable.CompareTo(b);
        });
        return keys;
    }

    static object DictionaryContents(Walker p_w, IDictionary p_dict, Type p_key, Type p_value, string p_path)
    {
        // -1 goes through Int in every mode, so the reader consumes the marker and leaves this
        // dictionary as it is.
        if (Skipped(p_key) || Skipped(p_value) || IsRegisteredType(p_key))
        {
            p_w.Int(-1);
            return p_dict;
        }
        if (p_w.Mode != Mode.Read)
        {
            p_w.Int(p_dict != null ? p_dict.Count : 0);
            if (p_dict == null)
            {
                return null;
            }
            // Each key is walked and then its value, in Sorted order.
            foreach (object key in Sorted(p_dict.Keys))
            {
                Walk(p_w, key, p_key, p_path);
                Walk(p_w, p_dict[key], p_value, p_path + "[" + key + "]");
            }
            return p_dict;
        }
        // Read walks each key from nothing and uses it to look up the live value to read into. The
        // dictionary is cleared only after every entry is read, so live values remain available as
        // targets until then.
        int count = (int)p_w.Int(0);
        if (count < 0 || p_dict == null)
        {
            return p_dict;
        }
        List<KeyValuePair<object, object>> entries = new List<KeyValuePair<object, object>>();
        for (int index = 0; index < count; index++)
        {
            object key = Walk(p_w, null, p_key, p_path);
            object live = key != null && p_dict.Contains(key) ? p_dict[key] : null;
            entries.Add(new KeyValuePair<object, object>(key, Walk(p_w, live, p_value, p_path + "[" + key + "]")));
        }
        p_dict.Clear();
        foreach (KeyValuePair<object, object> entry in entries)
        {
            // Keys that read back as null are dropped, since a Dictionary cannot hold a null key.
            if (entry.Key != null)
            {
                p_dict[entry.Key] = entry.Value;
            }
        }
        return p_dict;
    }

    static object SetContents(Walker p_w, object p_set, Type p_element, string p_path)
    {
        // Follows the same -1 rule as dictionaries.
        if (Skipped(p_element) || IsRegisteredType(p_element))
        {
            p_w.Int(-1);
            return p_set;
        }
        // HashSet<T> has no non-generic interface offering Clear and Add, so the closed type's
        // methods are called by reflection.
        Type setType = typeof(HashSet<>).MakeGenericType(p_element);
        if (p_w.Mode != Mode.Read)
        {
            IEnumerable items = p_set as IEnumerable;
            List<object> sorted = new List<object>();
            if (items != null)
            {
                foreach (object item in Sorted(items))
                {
                    sorted.Add(item);
                }
            }
            p_w.Int(sorted.Count);
            foreach (object item in sorted)
            {
                Walk(p_w, item, p_element, p_path);
            }
            return p_set;
        }
        int count = (int)p_w.Int(0);
        if (count < 0 || p_set == null)
        {
            return p_set;
        }
        List<object> read = new List<object>();
        for (int index = 0; index < count; index++)
        {
            // Each element is read with no live value. The set is then cleared and refilled, and
            // duplicates collapse because Add ignores them.
            read.Add(Walk(p_w, null, p_element, p_path));
        }
        setType.GetMethod("Clear").Invoke(p_set, null);
        MethodInfo add = setType.GetMethod("Add");
        foreach (object item in read)
        {
            add.Invoke(p_set, new object[] { item });
        }
        return p_set;
    }

    // --- statics ---

    // The static fields of one holder type. A read walks an object even
    // when the live static is null.
    static void WalkStatics(Walker p_w, Type p_type)
    {
        // Only fields declared on the holder itself are taken; inherited statics are not.
        List<FieldInfo> fields = new List<FieldInfo>(p_type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly));
        // sorted by name, so the order does not depend on the one
        // reflection hands out
        fields.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
        foreach (FieldInfo field in fields)
        {
            // Constants are skipped because they have no storage to restore.
            if (field.IsLiteral || Excluded.Contains(TypeKey(p_type) + "." + field.Name) || Skipped(field.FieldType))
            {
                continue;
            }
            // Auto-property backing fields of type SceneModel are left out.
            if (field.FieldType == typeof(SceneModel) && field.Name.Contains("k__BackingField"))
            {
                continue;
            }
            // These two fields are left out only while Combat.NetRules is true. Writer and reader
            // must agree on that flag, or every later static is read out of step.
            if (p_type == typeof(Combat) && field.Name == "AutoEject" && Combat.NetRules)
            {
                continue;
            }
            if (p_type == typeof(Debris) && field.Name == "LocalMechLost" && Combat.NetRules)
            {
                continue;
            }
            object value = Walk(p_w, field.GetValue(null), field.FieldType, TypeKey(p_type) + "." + field.Name);
            // Readonly statics are walked, so their reference contents change in place, but the
            // field itself is never reassigned.
            if (p_w.Mode == Mode.Read && !field.IsInitOnly)
            {
                field.SetValue(null, value);
            }
        }
    }
}
