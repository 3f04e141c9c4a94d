using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// Instruction codes as ILEvaluator registers them.
    /// </summary>
    internal static class Op
    {
        /// <summary>
        /// Must equal the codes ILEvaluator registers, or a test runs a different instruction.
        /// </summary>
        public const int ConvertToIntPtrUnsigned = 2, Duplicate = 4, Branch = 6, Stop = 7, ShiftLeft = 10, Call = 12, Push = 15,
            SubtractUnsignedChecked = 18, LoadFirstArgument = 19, Negate = 21, LoadTwo = 22,
            ConvertToUInt32Checked = 29, BranchIfLess = 30, Pop = 32, EndFinally = 37, LoadField = 39, Add = 41, Leave = 45;
    }

    /// <summary>
    /// Instruction bytes: an Int32 code a instruction, then its operand; targets by label.
    /// </summary>
    internal sealed class Code
    {
        private readonly MemoryStream _bytes = new MemoryStream();
        private readonly BinaryWriter _writer;
        /// <summary>
        /// Byte offsets from the start of the code, so jump operands and clause bounds are
        /// absolute, not relative.
        /// </summary>
        private readonly Dictionary<string, uint> _labels = new Dictionary<string, uint>();
        private readonly List<KeyValuePair<long, string>> _jumps = new List<KeyValuePair<long, string>>();

        public Code()
        {
            _writer = new BinaryWriter(_bytes);
        }

        public uint this[string label] => _labels[label];

        public Code Op(int code)
        {
            _writer.Write(code);
            return this;
        }

        public Code Op(int code, int operand)
        {
            _writer.Write(code);
            _writer.Write(operand);
            return this;
        }

        public Code Jump(int code, string label)
        {
            _writer.Write(code);
            // Remembers where the operand goes. The zero written next is patched in ToArray, so a
            // jump may name a label placed later.
            _jumps.Add(new KeyValuePair<long, string>(_bytes.Position, label));
            _writer.Write(0u);
            return this;
        }

        public Code Label(string label)
        {
            _labels[label] = (uint)_bytes.Position;
            return this;
        }

        public byte[] ToArray()
        {
            var bytes = _bytes.ToArray();
            foreach (var jump in _jumps)
            {
                // Patches each placeholder with its label's offset. A label that was never placed
                // throws KeyNotFoundException here.
                BitConverter.GetBytes(_labels[jump.Value]).CopyTo(bytes, (int)jump.Key);
            }
            return bytes;
        }
    }

    /// <summary>
    /// A source in the layout ILEvaluator.LoadStream reads: type and method entries, and methods
    /// named by the Ascii85 text of their position.
    /// </summary>
    internal sealed class MethodStream
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public MethodStream()
        {
            _writer = new BinaryWriter(_stream);
        }

        public Stream Source => _stream;

        public int Type(Type type)
        {
            // Every call appends a fresh entry, so a type used twice gets two entries.
            var position = Start(DiagnosticFrame.Group);
            _writer.Write(type.AssemblyQualifiedName);
            _writer.Write(-1);
            _writer.Write(-1);
            _writer.Write((short)0);
            return position;
        }

        public int Method(Type declaringType, string name, bool isStatic, params Type[] parameterTypes)
        {
            // Written before Start because each Type call appends its own entry; writing them
            // after Start would split the method entry.
            var declaring = Type(declaringType);
            var parameters = parameterTypes.Select(Type).ToArray();
            var position = Start(DiagnosticFrame.Method);
            Pointer(declaring);
            _writer.Write(isStatic);
            _writer.Write(name);
            _writer.Write((short)parameters.Length);
            foreach (var parameter in parameters)
            {
                Pointer(parameter);
            }
            return position;
        }

        public int Field(Type declaringType, string name, bool isStatic)
        {
            var declaring = Type(declaringType);
            var position = Start(DiagnosticFrame.Field);
            Pointer(declaring);
            _writer.Write(isStatic);
            _writer.Write(name);
            return position;
        }

        /// <summary>
        /// Writes a method; a by-ref parameter type marks a by-ref parameter. Each clause is its
        /// kind, protected start and end, handler start and catch type entry.
        /// </summary>
        public string Define(Type returnType, Type[] parameterTypes, Code code, params (Endpoint kind, string start, string end, string handler, int catchType)[] clauses)
        {
            var returnToken = Type(returnType);
            var parameters = parameterTypes.Select(Type).ToArray();
            var bytes = code.ToArray();
            // Taken after the type entries are appended, so it marks where the method's own bytes
            // begin, and it is what the name encodes.
            var position = (int)_stream.Position;
            _writer.Write((short)parameters.Length);
            for (var i = 0; i < parameters.Length; i++)
            {
                // Each parameter is its type entry's position, then the by-ref flag of the given
                // type.
                _writer.Write(parameters[i]);
                _writer.Write(parameterTypes[i].IsByRef);
            }
            _writer.Write((byte)0);
            _writer.Write(returnToken);
            _writer.Write((byte)0);
            _writer.Write((short)0);
            _writer.Write((byte)0);
            _writer.Write((short)clauses.Length);
            foreach (var clause in clauses)
            {
                _writer.Write((byte)clause.kind);
                // Clause bounds are label offsets into the code bytes.
                _writer.Write(code[clause.start]);
                _writer.Write(code[clause.end]);
                _writer.Write(code[clause.handler]);
                _writer.Write(0u);
                _writer.Write(clause.catchType);
            }
            _writer.Write((byte)0);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
            _writer.Write((byte)0);
            // BitConverter gives the position's bytes in machine order, and Ascii85 reads the
            // first of them as the highest.
            return Ascii85(BitConverter.GetBytes(position));
        }

        private int Start(DiagnosticFrame frame)
        {
            var position = (int)_stream.Position;
            _writer.Write((byte)EntryKind.Data);
            _writer.Write((byte)frame);
            return position;
        }

        private void Pointer(int position)
        {
            _writer.Write((byte)EntryKind.Token);
            _writer.Write(position);
        }

        /// <summary>
        /// Encodes exactly one four-byte group, with the zero group shortened to "z" as the decoder
        /// test expects.
        /// </summary>
        private static string Ascii85(byte[] bytes)
        {
            var tuple = (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
            if (tuple == 0)
            {
                return "z";
            }
            var text = new char[5];
            for (var i = 4; i >= 0; i--)
            {
                text[i] = (char)('!' + tuple % 85);
                tuple /= 85;
            }
            return new string(text);
        }
    }
}
