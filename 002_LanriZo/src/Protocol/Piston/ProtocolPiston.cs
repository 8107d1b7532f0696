/*
 * Holds, copies, compares and serializes two protocol buffer messages. PistonMove carries integer
 * position fields, two optional Float3 vectors, five float motion values, a list of PistonBlock
 * entries and a MovingBlockKind. PistonBlock carries three coordinates and a value. Each class
 * writes itself in InternalWriteTo, counts its bytes in CalculateSize and reads in
 * InternalMergeFrom, which the library reaches through IBufferMessage from CodedOutputStream,
 * CodedInputStream and the static Parser. PistonMove reads and writes its blocks through a
 * repeated-field codec that calls PistonBlock's own methods. A field left at zero, null or empty
 * is not written, and it does not overwrite anything during a merge.
 */
using Google.Protobuf;
using System.Diagnostics;

namespace LanriZo.Protocol.Piston
{


    /// <summary>
    /// The debugger shows the JSON text from ToString, and nq drops the surrounding quotes.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PistonMove : IMessage<PistonMove>, IBufferMessage
    {

        /// <summary>
        /// Keeps fields read from input whose tags this class does not handle, so they survive a
        /// read followed by a write. It stays null until such a field appears, and it also takes
        /// part in Equals, GetHashCode and CalculateSize.
        /// </summary>
        private UnknownFieldSet? _unknownFields;

        /// <summary>
        /// Each parse starts from a fresh PistonMove made by the lambda and fills it through
        /// InternalMergeFrom.
        /// </summary>
        [DebuggerNonUserCode]
        public static MessageParser<PistonMove> Parser { get; } = new MessageParser<PistonMove>(() => new PistonMove());

        /// <summary>
        /// Takes the entry at index 1 of the PistonReflection file descriptor's message list, so
        /// this index has to match PistonMove's position in that list.
        /// </summary>
        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => PistonReflection.Descriptor.MessageTypes[1];

        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

        /// <summary>
        /// Tag 114 is field 14 shifted left by three plus wire type 2 (length-delimited): 14*8+2 =
        /// 114. Each element is parsed with PistonBlock.Parser.
        /// </summary>
        private static readonly FieldCodec<PistonBlock> _repeated_blocks_codec = FieldCodec.ForMessage(114, PistonBlock.Parser);

        /// <summary>
        /// Readonly and exposed only through the getter Blocks, so callers change the list in place
        /// and never replace it.
        /// </summary>
        private readonly Google.Protobuf.Collections.RepeatedField<PistonBlock> blocks_ = [];

        [DebuggerNonUserCode]
        public PistonMove() { }

        [DebuggerNonUserCode]
        public PistonMove(PistonMove other) : this()
        {
            x_ = other.x_;
            y_ = other.y_;
            z_ = other.z_;
            pistonValue_ = other.pistonValue_;
            mode_ = other.mode_;
            face_ = other.face_;
            start_ = other.start_ != null ? other.start_.Clone() : null;
            target_ = other.target_ != null ? other.target_.Clone() : null;
            speed_ = other.speed_;
            acceleration_ = other.acceleration_;
            drag_ = other.drag_;
            smoothnessX_ = other.smoothnessX_;
            smoothnessY_ = other.smoothnessY_;
            // blocks_ is readonly but may still be assigned here because this is a constructor.
            blocks_ = other.blocks_.Clone();
            kind_ = other.kind_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public PistonMove Clone() => new( this );

        /// <summary>
        /// Field 1 with varint wire type gives tag byte 1*8+0 = 8, as used in InternalWriteTo and
        /// InternalMergeFrom.
        /// </summary>
        public const int XFieldNumber = 1;
        /// <summary>
        /// Sent as sint32 (zigzag), so small negatives stay short. For example, -3 maps to 5 and
        /// takes one byte after the tag.
        /// </summary>
        private int x_;
        [DebuggerNonUserCode]
        public int X
        {
            get => x_;
            set
            {
                x_ = value;
            }
        }

        public const int YFieldNumber = 2;
        /// <summary>
        /// Sent as plain int32, unlike X and Z. A negative Y is sign-extended to ten bytes, so Y =
        /// -1 costs 1 + 10 = 11 bytes in CalculateSize.
        /// </summary>
        private int y_;
        [DebuggerNonUserCode]
        public int Y
        {
            get => y_;
            set
            {
                y_ = value;
            }
        }

        /// <summary>
        /// Tag 3*8+0 = 24; zigzag-encoded like X.
        /// </summary>
        public const int ZFieldNumber = 3;
        private int z_;
        [DebuggerNonUserCode]
        public int Z
        {
            get => z_;
            set
            {
                z_ = value;
            }
        }

        /// <summary>
        /// Tag 4*8+0 = 32; plain int32 like Y.
        /// </summary>
        public const int PistonValueFieldNumber = 4;
        private int pistonValue_;
        [DebuggerNonUserCode]
        public int PistonValue
        {
            get => pistonValue_;
            set
            {
                pistonValue_ = value;
            }
        }

        /// <summary>
        /// Tag 5*8+0 = 40; plain int32.
        /// </summary>
        public const int ModeFieldNumber = 5;
        private int mode_;
        [DebuggerNonUserCode]
        public int Mode
        {
            get => mode_;
            set
            {
                mode_ = value;
            }
        }

        /// <summary>
        /// Tag 6*8+0 = 48; plain int32.
        /// </summary>
        public const int FaceFieldNumber = 6;
        private int face_;
        [DebuggerNonUserCode]
        public int Face
        {
            get => face_;
            set
            {
                face_ = value;
            }
        }

        /// <summary>
        /// Field 7 is a nested message with wire type 2, so its tag is 7*8+2 = 58. Null means
        /// absent, and nothing is written for it.
        /// </summary>
        public const int StartFieldNumber = 7;
        private Float3? start_;

        [DebuggerNonUserCode]
        public Float3? Start
        {
            get => start_;
            set
            {
                start_ = value;
            }
        }

        /// <summary>
        /// Tag 8*8+2 = 66. It is handled the same way as Start.
        /// </summary>
        public const int TargetFieldNumber = 8;
        private Float3? target_;
        [DebuggerNonUserCode]
        public Float3? Target
        {
            get => target_;
            set
            {
                target_ = value;
            }
        }

        /// <summary>
        /// Float fields use wire type 5 (fixed 32-bit), so Speed's tag is 9*8+5 = 77 and a written
        /// value always takes four bytes.
        /// </summary>
        public const int SpeedFieldNumber = 9;
        private float speed_;
        [DebuggerNonUserCode]
        public float Speed
        {
            get => speed_;
            set
            {
                speed_ = value;
            }
        }

        /// <summary>
        /// Tag 10*8+5 = 85.
        /// </summary>
        public const int AccelerationFieldNumber = 10;
        private float acceleration_;
        [DebuggerNonUserCode]
        public float Acceleration
        {
            get => acceleration_;
            set
            {
                acceleration_ = value;
            }
        }

        /// <summary>
        /// Tag 11*8+5 = 93.
        /// </summary>
        public const int DragFieldNumber = 11;
        private float drag_;
        [DebuggerNonUserCode]
        public float Drag
        {
            get => drag_;
            set
            {
                drag_ = value;
            }
        }

        /// <summary>
        /// Tag 12*8+5 = 101.
        /// </summary>
        public const int SmoothnessXFieldNumber = 12;
        private float smoothnessX_;
        [DebuggerNonUserCode]
        public float SmoothnessX
        {
            get => smoothnessX_;
            set
            {
                smoothnessX_ = value;
            }
        }

        /// <summary>
        /// Tag 13*8+5 = 109.
        /// </summary>
        public const int SmoothnessYFieldNumber = 13;
        private float smoothnessY_;
        [DebuggerNonUserCode]
        public float SmoothnessY
        {
            get => smoothnessY_;
            set
            {
                smoothnessY_ = value;
            }
        }

        /// <summary>
        /// Each block is written as its own tag-114 record, in list order.
        /// </summary>
        public const int BlocksFieldNumber = 14;
        [DebuggerNonUserCode]
        public Google.Protobuf.Collections.RepeatedField<PistonBlock> Blocks => blocks_;

        /// <summary>
        /// Tag 15*8+0 = 120, written as an enum varint.
        /// </summary>
        public const int KindFieldNumber = 15;
        /// <summary>
        /// A C# enum can hold any int, so a number read from the wire that MovingBlockKind does not
        /// name is kept as it is.
        /// </summary>
        private MovingBlockKind kind_;
        [DebuggerNonUserCode]
        public MovingBlockKind Kind
        {
            get => kind_;
            set
            {
                kind_ = value;
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object? other) => Equals(other as PistonMove);

        [DebuggerNonUserCode]
        public bool Equals(PistonMove? other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (X != other.X) return false;
            if (Y != other.Y) return false;
            if (Z != other.Z) return false;
            if (PistonValue != other.PistonValue) return false;
            if (Mode != other.Mode) return false;
            if (Face != other.Face) return false;
            // object.Equals returns true when both are null, and otherwise calls Float3's Equals.
            if (!object.Equals(Start, other.Start)) return false;
            if (!object.Equals(Target, other.Target)) return false;
            // Floats are compared by bit pattern, so NaN equals NaN while 0 and -0 differ, unlike
            // the == operator.
            if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Speed, other.Speed)) return false;
            if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Acceleration, other.Acceleration)) return false;
            if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(Drag, other.Drag)) return false;
            if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SmoothnessX, other.SmoothnessX)) return false;
            if (!Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.Equals(SmoothnessY, other.SmoothnessY)) return false;
            // RepeatedField equality checks the count and then each block in order, so the same
            // blocks in another order are unequal.
            if (!blocks_.Equals(other.blocks_)) return false;
            if (Kind != other.Kind) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in the hash of each non-default field. A field at its default
            // adds nothing, and the blocks list is always mixed in.
            int hash = 1;
            if (X != 0) hash ^= X.GetHashCode();
            if (Y != 0) hash ^= Y.GetHashCode();
            if (Z != 0) hash ^= Z.GetHashCode();
            if (PistonValue != 0) hash ^= PistonValue.GetHashCode();
            if (Mode != 0) hash ^= Mode.GetHashCode();
            if (Face != 0) hash ^= Face.GetHashCode();
            if (start_ != null) hash ^= Start.GetHashCode();
            if (target_ != null) hash ^= Target.GetHashCode();
            // Uses the same bitwise comparer as Equals, so equal messages, including ones holding
            // NaN, hash alike.
            if (Speed != 0F) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Speed);
            if (Acceleration != 0F) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Acceleration);
            if (Drag != 0F) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(Drag);
            if (SmoothnessX != 0F) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SmoothnessX);
            if (SmoothnessY != 0F) hash ^= Google.Protobuf.Collections.ProtobufEqualityComparers.BitwiseSingleEqualityComparer.GetHashCode(SmoothnessY);
            hash ^= blocks_.GetHashCode();
            if (Kind != 0) hash ^= Kind.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        /// <summary>
        /// Returns the JSON diagnostic form that the DebuggerDisplay attribute shows.
        /// </summary>
        [DebuggerNonUserCode]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        /// <summary>
        /// WriteRawMessage hands the work to InternalWriteTo below through IBufferMessage.
        /// </summary>
        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        [DebuggerNonUserCode]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (X != 0)
            {
                output.WriteRawTag(8);
                output.WriteSInt32(X);
            }
            if (Y != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Y);
            }
            if (Z != 0)
            {
                output.WriteRawTag(24);
                output.WriteSInt32(Z);
            }
            if (PistonValue != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(PistonValue);
            }
            if (Mode != 0)
            {
                output.WriteRawTag(40);
                output.WriteInt32(Mode);
            }
            if (Face != 0)
            {
                output.WriteRawTag(48);
                output.WriteInt32(Face);
            }
            if (start_ != null)
            {
                output.WriteRawTag(58);
                output.WriteMessage(Start);
            }
            if (target_ != null)
            {
                output.WriteRawTag(66);
                output.WriteMessage(Target);
            }
            // The test 0F != Speed is also false for -0, so a negative zero is not written.
            if (Speed != 0F)
            {
                output.WriteRawTag(77);
                output.WriteFloat(Speed);
            }
            if (Acceleration != 0F)
            {
                output.WriteRawTag(85);
                output.WriteFloat(Acceleration);
            }
            if (Drag != 0F)
            {
                output.WriteRawTag(93);
                output.WriteFloat(Drag);
            }
            if (SmoothnessX != 0F)
            {
                output.WriteRawTag(101);
                output.WriteFloat(SmoothnessX);
            }
            if (SmoothnessY != 0F)
            {
                output.WriteRawTag(109);
                output.WriteFloat(SmoothnessY);
            }
            // Writes tag 114, a length and the block's bytes for each element. An empty list
            // writes nothing.
            blocks_.WriteTo(ref output, _repeated_blocks_codec);
            if (Kind != 0)
            {
                output.WriteRawTag(120);
                output.WriteEnum((int)Kind);
            }
            // Unknown fields go out last, after all known fields.
            _unknownFields?.WriteTo(ref output);
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            if (X != 0)
            {
                // Zigzag size: -3 becomes 5, which fits in one varint byte.
                size += 1 + CodedOutputStream.ComputeSInt32Size(X);
            }
            if (Y != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Y);
            }
            if (Z != 0)
            {
                size += 1 + CodedOutputStream.ComputeSInt32Size(Z);
            }
            if (PistonValue != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(PistonValue);
            }
            if (Mode != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Mode);
            }
            if (Face != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Face);
            }
            if (start_ != null)
            {
                // ComputeMessageSize includes the length prefix written ahead of the Float3 bytes,
                // matching WriteMessage.
                size += 1 + CodedOutputStream.ComputeMessageSize(Start);
            }
            if (target_ != null)
            {
                size += 1 + CodedOutputStream.ComputeMessageSize(Target);
            }
            if (Speed != 0F)
            {
                // One tag byte plus four fixed bytes, whatever the float's value.
                size += 1 + 4;
            }
            if (Acceleration != 0F)
            {
                size += 1 + 4;
            }
            if (Drag != 0F)
            {
                size += 1 + 4;
            }
            if (SmoothnessX != 0F)
            {
                size += 1 + 4;
            }
            if (SmoothnessY != 0F)
            {
                size += 1 + 4;
            }
            // Counts the tag, the length prefix and the contents of every block.
            size += blocks_.CalculateSize(_repeated_blocks_codec);
            if (Kind != 0)
            {
                size += 1 + CodedOutputStream.ComputeEnumSize((int)Kind);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(PistonMove? other)
        {
            if (other == null) return;
            if (other.X != 0)
            {
                X = other.X;
            }
            if (other.Y != 0)
            {
                Y = other.Y;
            }
            if (other.Z != 0)
            {
                Z = other.Z;
            }
            if (other.PistonValue != 0)
            {
                PistonValue = other.PistonValue;
            }
            if (other.Mode != 0)
            {
                Mode = other.Mode;
            }
            if (other.Face != 0)
            {
                Face = other.Face;
            }
            if (other.start_ != null)
            {
                // Creates an empty Float3 first so the merge has a target. An existing Start is
                // merged into, not replaced.
                if (start_ == null)
                {
                    Start = new Float3();
                }
                Start.MergeFrom(other.Start);
            }
            if (other.target_ != null)
            {
                // Same as Start: an existing Target is merged into, not replaced.
                if (target_ == null)
                {
                    Target = new Float3();
                }
                Target.MergeFrom(other.Target);
            }
            if (other.Speed != 0F)
            {
                Speed = other.Speed;
            }
            if (other.Acceleration != 0F)
            {
                Acceleration = other.Acceleration;
            }
            if (other.Drag != 0F)
            {
                Drag = other.Drag;
            }
            if (other.SmoothnessX != 0F)
            {
                SmoothnessX = other.SmoothnessX;
            }
            if (other.SmoothnessY != 0F)
            {
                SmoothnessY = other.SmoothnessY;
            }
            // Appends other's blocks after the existing ones, so merging the same message twice
            // repeats its blocks.
            blocks_.Add(other.blocks_);
            if (other.Kind != 0)
            {
                Kind = other.Kind;
            }
            // Returns a combined set, which stays null when both sides are null.
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                // The low three bits of a tag are the wire type, and 4 means end-group.
                if ((tag & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag)
                {
                    default:
                        // Reads the whole field and stores it, so it can be written back later.
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    case 8:
                        {
                            // If tag 8 appears more than once, the last value wins. The same holds
                            // for every scalar case below.
                            X = input.ReadSInt32();
                            break;
                        }
                    case 16:
                        {
                            Y = input.ReadInt32();
                            break;
                        }
                    case 24:
                        {
                            Z = input.ReadSInt32();
                            break;
                        }
                    case 32:
                        {
                            PistonValue = input.ReadInt32();
                            break;
                        }
                    case 40:
                        {
                            Mode = input.ReadInt32();
                            break;
                        }
                    case 48:
                        {
                            Face = input.ReadInt32();
                            break;
                        }
                    case 58:
                        {
                            // A second occurrence of tag 58 merges into the existing Start instead
                            // of replacing it.
                            if (start_ == null)
                            {
                                Start = new Float3();
                            }
                            input.ReadMessage(Start);
                            break;
                        }
                    case 66:
                        {
                            if (target_ == null)
                            {
                                Target = new Float3();
                            }
                            input.ReadMessage(Target);
                            break;
                        }
                    case 77:
                        {
                            Speed = input.ReadFloat();
                            break;
                        }
                    case 85:
                        {
                            Acceleration = input.ReadFloat();
                            break;
                        }
                    case 93:
                        {
                            Drag = input.ReadFloat();
                            break;
                        }
                    case 101:
                        {
                            SmoothnessX = input.ReadFloat();
                            break;
                        }
                    case 109:
                        {
                            SmoothnessY = input.ReadFloat();
                            break;
                        }
                    case 114:
                        {
                            // Appends one block for each occurrence of tag 114.
                            blocks_.AddEntriesFrom(ref input, _repeated_blocks_codec);
                            break;
                        }
                    case 120:
                        {
                            // Reads the varint as an int and casts it, keeping numbers the enum
                            // does not name.
                            Kind = (MovingBlockKind)input.ReadEnum();
                            break;
                        }
                }
            }
        }
    }

    /// <summary>
    /// Three coordinates and a value, carried inside PistonMove.Blocks. It follows the same read,
    /// write, size and merge pattern as PistonMove, with int fields only.
    /// </summary>
    [DebuggerDisplay("{ToString(),nq}")]
    public sealed class PistonBlock : IMessage<PistonBlock>, IBufferMessage
    {

        /// <summary>
        /// Holds unrecognized fields. They are written, sized, compared and merged alongside the
        /// four known ones.
        /// </summary>
        private UnknownFieldSet? _unknownFields;

        [DebuggerNonUserCode]
        public static MessageParser<PistonBlock> Parser { get; } = new MessageParser<PistonBlock>(() => new PistonBlock());

        /// <summary>
        /// Takes the entry at index 2 of the PistonReflection descriptor's message list, which has
        /// to be PistonBlock's position there.
        /// </summary>
        [DebuggerNonUserCode]
        public static Google.Protobuf.Reflection.MessageDescriptor Descriptor => PistonReflection.Descriptor.MessageTypes[2];

        Google.Protobuf.Reflection.MessageDescriptor IMessage.Descriptor => Descriptor;

        [DebuggerNonUserCode]
        public PistonBlock() { }

        [DebuggerNonUserCode]
        public PistonBlock(PistonBlock other) : this()
        {
            x_ = other.x_;
            y_ = other.y_;
            z_ = other.z_;
            value_ = other.value_;
            _unknownFields = UnknownFieldSet.Clone(other._unknownFields);
        }

        [DebuggerNonUserCode]
        public PistonBlock Clone() => new( this );

        /// <summary>
        /// Tag 8; zigzag-encoded, so small negative X values stay one byte.
        /// </summary>
        public const int XFieldNumber = 1;
        private int x_;
        [DebuggerNonUserCode]
        public int X
        {
            get => x_;
            set
            {
                x_ = value;
            }
        }

        /// <summary>
        /// Tag 16; plain int32, so a negative Y takes ten bytes.
        /// </summary>
        public const int YFieldNumber = 2;
        private int y_;
        [DebuggerNonUserCode]
        public int Y
        {
            get => y_;
            set
            {
                y_ = value;
            }
        }

        /// <summary>
        /// Tag 24; zigzag-encoded like X.
        /// </summary>
        public const int ZFieldNumber = 3;
        private int z_;
        [DebuggerNonUserCode]
        public int Z
        {
            get => z_;
            set
            {
                z_ = value;
            }
        }

        /// <summary>
        /// Tag 32; plain int32.
        /// </summary>
        public const int ValueFieldNumber = 4;
        private int value_;
        [DebuggerNonUserCode]
        public int Value
        {
            get => value_;
            set
            {
                value_ = value;
            }
        }

        [DebuggerNonUserCode]
        public override bool Equals(object? other) => Equals(other as PistonBlock);

        [DebuggerNonUserCode]
        public bool Equals(PistonBlock? other)
        {
            if (other == null) return false;
            if (ReferenceEquals(other, this)) return true;
            if (X != other.X) return false;
            if (Y != other.Y) return false;
            if (Z != other.Z) return false;
            if (Value != other.Value) return false;
            return object.Equals(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public override int GetHashCode()
        {
            // Starts at 1 and XORs in each non-zero field. A block whose fields are all zero and
            // that has no unknown fields hashes to 1.
            int hash = 1;
            if (X != 0) hash ^= X.GetHashCode();
            if (Y != 0) hash ^= Y.GetHashCode();
            if (Z != 0) hash ^= Z.GetHashCode();
            if (Value != 0) hash ^= Value.GetHashCode();
            if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
            return hash;
        }

        [DebuggerNonUserCode]
        public override string ToString() => JsonFormatter.ToDiagnosticString(this);

        [DebuggerNonUserCode]
        public void WriteTo(CodedOutputStream output) => output.WriteRawMessage(this);

        [DebuggerNonUserCode]
        void IBufferMessage.InternalWriteTo(ref WriteContext output)
        {
            if (X != 0)
            {
                output.WriteRawTag(8);
                output.WriteSInt32(X);
            }
            if (Y != 0)
            {
                output.WriteRawTag(16);
                output.WriteInt32(Y);
            }
            if (Z != 0)
            {
                output.WriteRawTag(24);
                output.WriteSInt32(Z);
            }
            if (Value != 0)
            {
                output.WriteRawTag(32);
                output.WriteInt32(Value);
            }
            _unknownFields?.WriteTo(ref output);
        }

        [DebuggerNonUserCode]
        public int CalculateSize()
        {
            int size = 0;
            if (X != 0)
            {
                size += 1 + CodedOutputStream.ComputeSInt32Size(X);
            }
            if (Y != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Y);
            }
            if (Z != 0)
            {
                size += 1 + CodedOutputStream.ComputeSInt32Size(Z);
            }
            if (Value != 0)
            {
                size += 1 + CodedOutputStream.ComputeInt32Size(Value);
            }
            if (_unknownFields != null)
            {
                size += _unknownFields.CalculateSize();
            }
            return size;
        }

        [DebuggerNonUserCode]
        public void MergeFrom(PistonBlock? other)
        {
            if (other == null) return;
            if (other.X != 0)
            {
                X = other.X;
            }
            if (other.Y != 0)
            {
                Y = other.Y;
            }
            if (other.Z != 0)
            {
                Z = other.Z;
            }
            if (other.Value != 0)
            {
                Value = other.Value;
            }
            _unknownFields = UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [DebuggerNonUserCode]
        public void MergeFrom(CodedInputStream input) => input.ReadRawMessage(this);

        [DebuggerNonUserCode]
        void IBufferMessage.InternalMergeFrom(ref ParseContext input)
        {
            uint tag;
            while ((tag = input.ReadTag()) != 0)
            {
                if ((tag & 7) == 4)
                {
                    // Abort on any end group tag.
                    return;
                }
                switch (tag)
                {
                    default:
                        _unknownFields = UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
                        break;
                    // For repeated tags, the last value read wins.
                    case 8:
                        {
                            X = input.ReadSInt32();
                            break;
                        }
                    case 16:
                        {
                            Y = input.ReadInt32();
                            break;
                        }
                    case 24:
                        {
                            Z = input.ReadSInt32();
                            break;
                        }
                    case 32:
                        {
                            Value = input.ReadInt32();
                            break;
                        }
                }
            }
        }
    }
}
