using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;

internal sealed partial class ILEvaluator
{
	/// <summary>
	/// Picks the shortest encoding: -1 and 0..8 have their own opcodes, -128..127 use the one-byte
	/// form, anything else the four-byte form. For example, 100 gives Ldc_I4_S and 200 gives
	/// Ldc_I4.
	/// </summary>
	private static void EmitLoadConstant(ILGenerator generator, int value)
	{
		switch (value)
		{
		case -1:
			generator.Emit(OpCodes.Ldc_I4_M1);
			break;
		default:
			// The bounds are exclusive, so this is exactly the sbyte range -128..127.
			if (value > -129 && value < 128)
			{
				generator.Emit(OpCodes.Ldc_I4_S, (sbyte)value);
				break;
			}
			generator.Emit(OpCodes.Ldc_I4, value);
			break;
		case 0:
			generator.Emit(OpCodes.Ldc_I4_0);
			break;
		case 1:
			generator.Emit(OpCodes.Ldc_I4_1);
			break;
		case 2:
			generator.Emit(OpCodes.Ldc_I4_2);
			break;
		case 3:
			generator.Emit(OpCodes.Ldc_I4_3);
			break;
		case 4:
			generator.Emit(OpCodes.Ldc_I4_4);
			break;
		case 5:
			generator.Emit(OpCodes.Ldc_I4_5);
			break;
		case 6:
			generator.Emit(OpCodes.Ldc_I4_6);
			break;
		case 7:
			generator.Emit(OpCodes.Ldc_I4_7);
			break;
		case 8:
			generator.Emit(OpCodes.Ldc_I4_8);
			break;
		}
	}

	/// <summary>
	/// The stack holds array, then index, then value, with the value on top, so they are popped in
	/// reverse. Typed long and ulong arrays are written directly. Enum arrays convert to their own
	/// element type, and any other array receives the value converted to long.
	/// </summary>
	private void StoreInt64Element(TypedValue operand)
	{
		object value = PopValue().GetValue();
		long index = PopInt64();
		Array array = (Array)PopValue().GetValue();
		Type elementType = array.GetType().GetElementType();
		if (elementType != typeof(long))
		{
			if (elementType != typeof(ulong))
			{
				if (elementType.IsEnum)
				{
					SetArrayElement(elementType, value, index, array);
				}
				else
				{
					SetArrayElement(typeof(long), value, index, array);
				}
			}
			else
			{
				TypedValue converted = ValueFactory.CreateValue(value, typeof(ulong));
				ulong[] items = (ulong[])array;
				items[index] = (ulong)converted.GetValue();
			}
		}
		else
		{
			TypedValue converted = ValueFactory.CreateValue(value, typeof(long));
			long[] items = (long[])array;
			items[index] = (long)converted.GetValue();
		}
	}

	/// <summary>
	/// Constructors go through Activator with NonPublic so that private constructors can be
	/// reached. In that case the target is ignored and a new instance is returned.
	/// </summary>
	private object InvokeOrCreate(MethodBase method, object target, object[] arguments)
	{
		if (method.IsConstructor)
		{
			Type declaringType = method.DeclaringType;
			BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			return Activator.CreateInstance(declaringType, flags, null, arguments, null);
		}
		return method.Invoke(target, arguments);
	}

	/// <summary>
	/// Lookups only use or fill the cache once the instance is initialized. Entries that are plain
	/// tokens resolve through the module and are never cached. A null result from GetField is
	/// cached like any other value.
	/// </summary>
	private FieldInfo ResolveField(int token)
	{
		lock (memberCache)
		{
			bool cacheEnabled = initialized;
			object cached;
			if (cacheEnabled && memberCache.TryGetValue(token, out cached))
			{
				return (FieldInfo)cached;
			}
			EntryRecord entry = ReadEntry(token);
			if (entry.GetEntryKind() == EntryKind.Token)
			{
				return module.ResolveField(entry.GetToken());
			}
			FieldReference reference = (FieldReference)entry.GetData();
			Type declaringType = ResolveType(reference.GetDeclaringEntry().GetToken());
			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic;
			flags = (reference.IsStatic() ? (BindingFlags.Static | flags) : (BindingFlags.Instance | flags));
			FieldInfo field = declaringType.GetField(reference.GetName(), flags);
			if (cacheEnabled)
			{
				memberCache.Add(token, field);
			}
			return field;
		}
	}

	private void ExecuteSwap(TypedValue operand)
	{
		SwapTopTwo();
	}

	/// <summary>
	/// The source is first reinterpreted as unsigned, so an Int32 of -1 becomes 4294967295 and not
	/// -1. The checked casts throw OverflowException for ulong values of 2^63 or more, and for
	/// doubles that are NaN or out of range.
	/// </summary>
	private void ConvertToIntPtrUnsigned(TypedValue operand)
	{
		IntPtr pointer;
		TypedValue value = PopValue();
		switch (value.GetKind())
		{
		default:
			throw new InvalidOperationException();
		case ValueKind.Double:
			pointer = new IntPtr(checked((long)((DoubleValue)value).GetDouble()));
			break;
		case ValueKind.Int32:
			pointer = new IntPtr(checked((long)unchecked((uint)((Int32Value)value).GetInt32())));
			break;
		case ValueKind.Int64:
			pointer = new IntPtr(checked((long)(ulong)((Int64Value)value).GetLongValue()));
			break;
		case ValueKind.Enum:
			pointer = new IntPtr(checked((long)Convert.ToUInt64(((EnumValue)value).GetEnumValue())));
			break;
		}
		IntPtrValue result = new IntPtrValue();
		result.SetPointer(pointer);
		PushValue(result);
	}

	private void ExecuteShiftRightUnsigned(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(ShiftRight(left, right, true));
	}

	private TypedRecord[] ReadRecords(BinaryReader reader)
	{
		// The count is a signed 16-bit prefix. A negative count makes the array allocation throw.
		TypedRecord[] records = new TypedRecord[reader.ReadInt16()];
		for (int i = 0; i < records.Length; i++)
		{
			records[i] = ReadRecord(reader);
		}
		return records;
	}

	/// <summary>
	/// In the checked path, signed inputs are reinterpreted as unsigned first, so -1 overflows
	/// instead of wrapping. In the unchecked path the value is truncated, so 300 gives 44. The byte
	/// is widened to Int32 on the stack.
	/// </summary>
	private void ConvertToByte(bool checkOverflow)
	{
		TypedValue value = PopValue();
		byte result;
		switch (value.GetKind())
		{
		case ValueKind.Double:
			result = checkOverflow ? checked((byte)((DoubleValue)value).GetDouble()) : (byte)((DoubleValue)value).GetDouble();
			break;
		case ValueKind.Int32:
			result = checkOverflow ? checked((byte)(uint)((Int32Value)value).GetInt32()) : (byte)((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = checkOverflow ? checked((byte)(ulong)((Int64Value)value).GetLongValue()) : (byte)((Int64Value)value).GetLongValue();
			break;
		case ValueKind.Enum:
			result = checkOverflow ? checked((byte)Convert.ToUInt64(((EnumValue)value).GetEnumValue())) : (byte)Convert.ToUInt64(((EnumValue)value).GetEnumValue());
			break;
		default:
			throw new InvalidOperationException();
		}
		Int32Value converted = new Int32Value();
		converted.SetInt32(result);
		PushValue(converted);
	}

	/// <summary>
	/// With nothing pending and the exception still uncaught, the position is recorded and the
	/// exception is rethrown to the caller. A handle without a slot value targets a finally, fault
	/// or leave target, so the stack is emptied. A handle with a value pushes the exception object
	/// for the catch or filter code to consume.
	/// </summary>
	private void ContinueUnwinding()
	{
		if (pendingHandles.Count == 0)
		{
			if (uncaught)
			{
				position = codeReader.GetStream().GetPosition();
				ThrowException(currentException);
			}
		}
		else
		{
			PendingHandle handle = pendingHandles.Pop();
			if (handle.GetException() == null)
			{
				valueStack.Clear();
			}
			else
			{
				ObjectValue value = new ObjectValue();
				value.SetValue(handle.GetException());
				PushValue(value);
			}
			SetPendingTarget(handle.GetTarget());
		}
	}

	/// <summary>
	/// The reads must follow the exact layout the stream was written with. Each kind consumes a
	/// fixed width, except Switch, which reads a count followed by that many targets.
	/// </summary>
	private TypedValue ReadOperand(ExecutionEngine reader, ElementKind kind)
	{
		switch (kind)
		{
		case ElementKind.None:
			return null;
		case ElementKind.Target:
		{
			UIntValue value = new UIntValue();
			value.SetNumber(reader.ReadUIntValue());
			return value;
		}
		case ElementKind.Int32:
		case ElementKind.Type:
		case ElementKind.Method:
		case ElementKind.Field:
		case ElementKind.String:
		case ElementKind.Token:
		case ElementKind.Local:
		{
			Int32Value value = new Int32Value();
			value.SetInt32(reader.ReadIntValue());
			return value;
		}
		case ElementKind.Int64:
		{
			Int64Value value = new Int64Value();
			value.SetLongValue(reader.ReadLongValue());
			return value;
		}
		case ElementKind.Double:
		{
			DoubleValue value = new DoubleValue();
			value.SetDouble(reader.ReadDoubleValue());
			return value;
		}
		case ElementKind.Switch:
		{
			int count = reader.ReadIntValue();
			List<Int32Value> targets = new List<Int32Value>();
			for (int i = 0; i < count; i++)
			{
				Int32Value target = new Int32Value();
				target.SetInt32(reader.ReadIntValue());
				targets.Add(target);
			}
			ArrayValue value = new ArrayValue();
			value.SetArray(targets.ToArray());
			return value;
		}
		case ElementKind.Char:
		{
			CharItem value = new CharItem();
			value.SetChar(reader.ReadCharValue());
			return value;
		}
		case ElementKind.SByte:
		{
			SByteValue value = new SByteValue();
			value.SetValue(reader.ReadSByteValue());
			return value;
		}
		case ElementKind.Boolean:
		{
			BoolValue value = new BoolValue();
			value.SetBool(reader.ReadBoolValue());
			return value;
		}
		case ElementKind.Byte:
		{
			ByteValue value = new ByteValue();
			value.SetByte(reader.ReadByteValue());
			return value;
		}
		default:
			throw new Exception(ResourceStrings.ResolveString(-2051014302));
		}
	}

	/// <summary>
	/// The copy is a clone, so changing one stack entry never alters the other.
	/// </summary>
	private void ExecuteDuplicate(TypedValue operand)
	{
		TypedValue value = PopValue();
		TypedValue copy = value.Clone();
		PushValue(value);
		PushValue(copy);
	}

	private void ExecuteConvertToIntPtr(TypedValue operand)
	{
		ConvertToIntPtr(false);
	}

	private void ExecuteBranch(TypedValue operand)
	{
		uint target = ((UIntValue)operand).GetNumber();
		SetPendingTarget(target);
	}

	private void ExecuteStop(TypedValue operand)
	{
		Stop();
	}

	private void BranchIfNotGreater(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		bool branch = (left.GetKind() == ValueKind.Double) ? (!IsGreaterThan(left, right)) : (!IsGreaterThanUnsigned(left, right));
		if (branch)
		{
			uint target = ((UIntValue)operand).GetNumber();
			SetPendingTarget(target);
		}
	}

	private ValueTag[] ReadTags(BinaryReader reader)
	{
		ValueTag[] tags = new ValueTag[reader.ReadInt16()];
		for (int i = 0; i < tags.Length; i++)
		{
			tags[i] = ReadTag(reader);
		}
		return tags;
	}

	private void ConvertUnsignedToDouble(TypedValue operand)
	{
		TypedValue value = PopValue();
		double result;
		switch (value.GetKind())
		{
		case ValueKind.Int32:
			result = (uint)((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = (ulong)((Int64Value)value).GetLongValue();
			break;
		case ValueKind.Enum:
			result = Convert.ToUInt64(((EnumValue)value).GetEnumValue());
			break;
		default:
			throw new InvalidOperationException();
		}
		DoubleValue converted = new DoubleValue();
		converted.SetDouble(result);
		PushValue(converted);
	}

	private void ExecuteShiftLeft(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(ShiftLeft(left, right));
	}

	private void ConvertTopToType(Type type)
	{
		TypedValue value = PopValue();
		PushValue(ValueFactory.CreateValue(ResolveValue(value).GetValue(), type));
	}

	private void ExecuteConvertToInt16(TypedValue operand)
	{
		ConvertToInt16(false);
	}

	/// <summary>
	/// A null exception means a leave to target. That target is pushed first so it is popped last,
	/// after every finally block that has to run.
	/// </summary>
	private void Unwind(object exception, uint target)
	{
		bool hasException = exception != null;
		currentException = exception;
		if (hasException)
		{
			pendingHandles.Clear();
		}
		uncaught = hasException;
		if (!hasException)
		{
			PendingHandle handle = new PendingHandle();
			handle.SetTarget(target);
			pendingHandles.Push(handle);
		}
		// Only regions covering the current position take part. Their handles are pushed in table
		// order and therefore run in reverse.
		foreach (TimingSettings entry in clauses)
		{
			if (!IsInRange(position, entry.GetTryStart(), entry.GetTryEnd()))
			{
				continue;
			}
			switch (entry.GetKind())
			{
			case Endpoint.Finally:
				// On a normal leave, a finally runs only when the target lies outside its
				// protected range.
				if (hasException || !IsInRange(target, entry.GetTryStart(), entry.GetTryEnd()))
				{
					PendingHandle handle = new PendingHandle();
					handle.SetTarget(entry.GetHandlerStart());
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Fault:
				if (hasException)
				{
					PendingHandle handle = new PendingHandle();
					handle.SetTarget(entry.GetHandlerStart());
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Filter:
				if (hasException)
				{
					PendingHandle handle = new PendingHandle();
					handle.SetTarget(entry.GetFilterStart());
					handle.SetException(exception);
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Catch:
				if (hasException)
				{
					Type exceptionType = exception.GetType();
					Type caughtType = ResolveType(entry.GetCatchTypeToken());
					if (exceptionType == caughtType || exceptionType.IsSubclassOf(caughtType))
					{
						PendingHandle handle = new PendingHandle();
						handle.SetTarget(entry.GetHandlerStart());
						handle.SetException(exception);
						pendingHandles.Push(handle);
						// A matching catch ends the exception state, so ContinueUnwinding does not
						// rethrow after the handlers.
						uncaught = false;
					}
				}
				break;
			}
		}
		ContinueUnwinding();
	}

	/// <summary>
	/// Arguments are popped from last to first, because the last argument is on top of the stack.
	/// </summary>
	private void ExecuteCall(TypedValue operand)
	{
		int token = ((Int32Value)operand).GetInt32();
		MethodBase method = ResolveMethodBase(token);
		Type declaringType = method.DeclaringType;
		ParameterInfo[] parameters = method.GetParameters();
		int count = parameters.Length;
		object[] arguments = new object[count];
		Dictionary<int, TypedValue> references = new Dictionary<int, TypedValue>();
		for (int i = count - 1; i >= 0; i--)
		{
			TypedValue argument = PopValue();
			// Empty entries stand for by-ref arguments. They are remembered by index so the values
			// the call leaves in the array can be stored back afterwards.
			if (argument.IsEmpty())
			{
				references.Add(i, argument);
				argument = ResolveValue(argument);
			}
			if (argument.GetValueType() != null)
			{
				argument = ValueFactory.CreateValue(null, argument.GetValueType()).CopyFrom(argument);
			}
			TypedValue converted = ValueFactory.CreateValue(null, parameters[i].ParameterType).CopyFrom(argument);
			arguments[i] = converted.GetValue();
		}
		object result;
		try
		{
			result = InvokeCachedMethod(method, null, arguments, false);
		}
		catch (TargetInvocationException ex)
		{
			Trace(ResourceStrings.ResolveString(-2051014147) + Convert.ToString(method.DeclaringType) + ResourceStrings.ResolveString(-2051014177) + Convert.ToString(method));
			// The invocation wrapper is removed so that handler matching in Unwind sees the real
			// exception type.
			Exception inner = ex.InnerException ?? ex;
			TraceException(inner);
			throw inner;
		}
		foreach (KeyValuePair<int, TypedValue> reference in references)
		{
			StoreValue(reference.Value, ValueFactory.CreateValue(arguments[reference.Key], null));
		}
		// A constructor gives its declaring type; a void method leaves nothing on the stack.
		Type resultType = method.IsConstructor ? declaringType : ((MethodInfo)method).ReturnType;
		if (resultType != typeof(void))
		{
			PushValue(ValueFactory.CreateValue(result, resultType));
		}
	}

	public void SetReady(bool value)
	{
		ready = value;
	}

	private void Stop()
	{
		stopped = true;
	}

	private void ExecuteCompareGreater(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		Int32Value result = new Int32Value();
		result.SetInt32(IsGreaterThan(left, right) ? 1 : 0);
		PushValue(result);
	}

	private void ExecuteLoadIndex(TypedValue operand)
	{
		CharItem item = (CharItem)operand;
		ArrayIndexValue value = new ArrayIndexValue();
		value.SetIndex(item.GetChar());
		PushValue(value);
	}

	private void ExecutePush(TypedValue operand)
	{
		PushValue(operand);
	}

	private void BranchIfNotLess(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		if (!IsLessThanOrUnordered(left, right))
		{
			uint target = ((UIntValue)operand).GetNumber();
			SetPendingTarget(target);
		}
	}

	private void ExecuteCompareLess(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		Int32Value result = new Int32Value();
		result.SetInt32(IsLessThan(left, right) ? 1 : 0);
		PushValue(result);
	}

	private void ExecuteSubtractUnsignedChecked(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(SubtractValues(left, right, true, true));
	}

	private void ExecuteLoadFirstArgument(TypedValue operand)
	{
		// The slot is cloned so that changes to the stack entry leave the argument slot unchanged.
		PushValue(slots[0].Clone());
	}

	/// <summary>
	/// The unsigned variants reinterpret the 64 bits, operate as ulong, and store the bits back as
	/// long. Checked unsigned overflow throws OverflowException.
	/// </summary>
	private static TypedValue MultiplyInt64(TypedValue left, TypedValue right, bool checkOverflow, bool unsigned)
	{
		if (!unsigned)
		{
			long a = ((Int64Value)left).GetLongValue();
			long b = ((Int64Value)right).GetLongValue();
			long product = (checkOverflow ? checked(a * b) : (a * b));
			Int64Value result = new Int64Value();
			result.SetLongValue(product);
			return result;
		}
		ulong ua = (ulong)((Int64Value)left).GetLongValue();
		ulong ub = (ulong)((Int64Value)right).GetLongValue();
		ulong uproduct = (checkOverflow ? checked(ua * ub) : (ua * ub));
		Int64Value uresult = new Int64Value();
		uresult.SetLongValue((long)uproduct);
		return uresult;
	}

	private void ExecuteUnsupported(TypedValue operand)
	{
		throw new NotSupportedException(ResourceStrings.ResolveString(-2051014356));
	}

	/// <summary>
	/// Null inputs are replaced with empty arrays so the rest of the run never has to test for
	/// null.
	/// </summary>
	public object Execute(Stream source, string name, object[] arguments, Type[] methodArguments, Type[] typeArguments)
	{
		LoadStream(name, source);
		if (arguments == null)
		{
			arguments = EmptyArrayHolder<object>.Instance;
		}
		if (methodArguments == null)
		{
			methodArguments = Type.EmptyTypes;
		}
		if (typeArguments == null)
		{
			typeArguments = Type.EmptyTypes;
		}
		genericArgs = methodArguments;
		typeArgs = typeArguments;
		slots = BuildArguments(arguments);
		locals = CreateLocals();
		ByteStreamReader stream = new ByteStreamReader(code);
		try
		{
			ExecutionEngine reader;
			codeReader = reader = new ExecutionEngine(stream);
			using (reader)
			{
				// State is reset before every run, so one instance can execute repeatedly.
				stopped = false;
				pendingTarget = null;
				valueStack.Clear();
				RunWithRecovery();
			}
		}
		finally
		{
			((IDisposable)stream).Dispose();
		}
		// Parameters flagged in the secondary items are by-ref. Their final values are copied back
		// into the caller's arguments array.
		for (int i = 0; i < header.GetParameters().Length; i++)
		{
			ValueTag tag = header.GetParameters()[i];
			if (tag.IsByRef())
			{
				LocalValue local = (LocalValue)slots[i];
				Type parameterType = ResolveType(tag.GetTypeToken());
				arguments[i] = ValueFactory.CreateValue(null, parameterType.GetElementType()).CopyFrom(local.GetReferencedValue()).GetValue();
			}
		}
		Type returnType = ResolveType(header.GetReturnTypeToken());
		// The result is null for void methods and also when the stack ends up empty.
		if (returnType == typeof(void) || valueStack.Count == 0)
		{
			return null;
		}
		return ValueFactory.CreateValue(null, returnType).CopyFrom(PopValue()).GetValue();
	}

	/// <summary>
	/// A boxed Nullable is either null or the boxed underlying value, so the instance alone answers
	/// these members. Returning false hands the call to normal reflection.
	/// </summary>
	private bool TryInvokeNullableMember(MethodBase method, object instance, ref object result)
	{
		if (method.DeclaringType == null || !method.DeclaringType.IsGenericType || !method.DeclaringType.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
		{
			return false;
		}
		if (method.Name.Equals(ResourceStrings.ResolveString(-2051014330), StringComparison.Ordinal))
		{
			result = instance != null;
			return true;
		}
		if (method.Name.Equals(ResourceStrings.ResolveString(-2051014319), StringComparison.Ordinal))
		{
			if (instance == null)
			{
				// This throws InvalidOperationException, as reading the value of an empty Nullable
				// does.
				result = default(bool?).Value;
				return true;
			}
			result = instance;
			return true;
		}
		if (method.Name.Equals(ResourceStrings.ResolveString(-2051014239), StringComparison.Ordinal))
		{
			if (instance == null)
			{
				// An empty Nullable yields the default of its underlying type.
				result = Activator.CreateInstance(Nullable.GetUnderlyingType(method.DeclaringType));
				return true;
			}
			result = instance;
			return true;
		}
		if (instance != null)
		{
			return false;
		}
		result = null;
		return true;
	}

	private void ExecuteNegate(TypedValue operand)
	{
		TypedValue value = PopValue();
		PushValue(Negate(value));
	}

	/// <summary>
	/// Each section must end with a single zero byte. Anything else means the data is malformed.
	/// </summary>
	private void ReadTerminator(BinaryReader reader)
	{
		if (reader.ReadByte() != 0)
		{
			throw new InvalidDataException();
		}
	}

	private void ExecuteLoadTwo(TypedValue operand)
	{
		Int32Value value = new Int32Value();
		value.SetInt32(2);
		PushValue(value);
	}

	private ValueTag ReadTag(BinaryReader reader)
	{
		ValueTag tag = new ValueTag();
		tag.SetTypeToken(reader.ReadInt32());
		tag.SetByRef(reader.ReadBoolean());
		return tag;
	}

	private static TypedValue AddInt64(TypedValue left, TypedValue right, bool checkOverflow, bool unsigned)
	{
		if (!unsigned)
		{
			long a = ((Int64Value)left).GetLongValue();
			long b = ((Int64Value)right).GetLongValue();
			long sum = (checkOverflow ? checked(a + b) : (a + b));
			Int64Value result = new Int64Value();
			result.SetLongValue(sum);
			return result;
		}
		ulong ua = (ulong)((Int64Value)left).GetLongValue();
		ulong ub = (ulong)((Int64Value)right).GetLongValue();
		ulong usum = (checkOverflow ? checked(ua + ub) : (ua + ub));
		Int64Value uresult = new Int64Value();
		uresult.SetLongValue((long)usum);
		return uresult;
	}

	/// <summary>
	/// The value goes back on the stack unchanged unless it is NaN or infinite.
	/// </summary>
	private void ExecuteCheckFinite(TypedValue operand)
	{
		DoubleValue value = (DoubleValue)PopValue();
		if (double.IsNaN(value.GetDouble()) || double.IsInfinity(value.GetDouble()))
		{
			throw new OverflowException(ResourceStrings.ResolveString(-2051012650));
		}
		PushValue(value);
	}

	private void ExecuteLoadElementUInt16(TypedValue operand)
	{
		LoadArrayElement(typeof(ushort));
	}

	private void ExecuteLoadElementInt16(TypedValue operand)
	{
		LoadArrayElement(typeof(short));
	}

	/// <summary>
	/// Enum operands are normalised and the method is retried: shift counts become Int32, and enum
	/// values narrower than 64 bits become Int32, otherwise Int64. The C# shift masks the count, to
	/// 5 bits for Int32 and 6 bits for Int64, so 1 &lt;&lt; 33 on an Int32 gives 2.
	/// </summary>
	private TypedValue ShiftLeft(TypedValue value, TypedValue shift)
	{
		if (value.GetKind() == ValueKind.Int32)
		{
			if (shift.GetKind() == ValueKind.Int32)
			{
				int number = ((Int32Value)value).GetInt32();
				int count = ((Int32Value)shift).GetInt32();
				int shifted = number << count;
				Int32Value result = new Int32Value();
				result.SetInt32(shifted);
				return result;
			}
			if (shift.GetKind() == ValueKind.Enum)
			{
				Int32Value amount = new Int32Value();
				amount.SetInt32(Convert.ToInt32(shift.GetValue()));
				return ShiftLeft(value, amount);
			}
		}
		if (value.GetKind() == ValueKind.Int64)
		{
			if (shift.GetKind() == ValueKind.Int32)
			{
				long number = ((Int64Value)value).GetLongValue();
				int count = ((Int32Value)shift).GetInt32();
				long shifted = number << count;
				Int64Value result = new Int64Value();
				result.SetLongValue(shifted);
				return result;
			}
			if (shift.GetKind() == ValueKind.Enum)
			{
				Int32Value amount = new Int32Value();
				amount.SetInt32(Convert.ToInt32(shift.GetValue()));
				return ShiftLeft(value, amount);
			}
		}
		if (value.GetKind() == ValueKind.Enum)
		{
			Type underlyingType = Enum.GetUnderlyingType(value.GetValue().GetType());
			if (underlyingType != typeof(long) && underlyingType != typeof(ulong))
			{
				Int32Value narrow = new Int32Value();
				narrow.SetInt32(Convert.ToInt32(value.GetValue()));
				return ShiftLeft(narrow, shift);
			}
			Int64Value wide = new Int64Value();
			wide.SetLongValue(Convert.ToInt64(value.GetValue()));
			return ShiftLeft(wide, shift);
		}
		throw new InvalidOperationException();
	}

	private void InvokeHandler()
	{
		int token = codeReader.ReadIntValue();
		Handler handler;
		if (!handlers.TryGetValue(token, out handler))
		{
			throw new InvalidOperationException(ResourceStrings.ResolveString(-2051014185));
		}
		// The position is updated only after the handler runs, to the position past the operand.
		// Unwind compares that value against the protected ranges.
		handler.Callback(ReadOperand(codeReader, handler.Target.GetElementKind()));
		position = codeReader.GetStream().GetPosition();
	}

	private void ExecuteUnsupportedPrefix(TypedValue operand)
	{
		throw new NotSupportedException(ResourceStrings.ResolveString(-2051014385));
	}

	/// <summary>
	/// A zero divisor throws DivideByZeroException.
	/// </summary>
	private static TypedValue RemainderInt64(TypedValue left, TypedValue right, bool unsigned)
	{
		if (!unsigned)
		{
			long a = ((Int64Value)left).GetLongValue();
			long b = ((Int64Value)right).GetLongValue();
			Int64Value result = new Int64Value();
			result.SetLongValue(a % b);
			return result;
		}
		ulong ua = (ulong)((Int64Value)left).GetLongValue();
		ulong ub = (ulong)((Int64Value)right).GetLongValue();
		Int64Value uresult = new Int64Value();
		uresult.SetLongValue((long)(ua % ub));
		return uresult;
	}

	private void ExecuteUnsupportedOperation(TypedValue operand)
	{
		throw new NotSupportedException(ResourceStrings.ResolveString(-2051012878));
	}

	/// <summary>
	/// An unsigned checked 0 - 1 throws OverflowException. Unchecked, it stores all bits set, which
	/// reads back as -1.
	/// </summary>
	private static TypedValue SubtractInt64(TypedValue left, TypedValue right, bool checkOverflow, bool unsigned)
	{
		if (!unsigned)
		{
			long a = ((Int64Value)left).GetLongValue();
			long b = ((Int64Value)right).GetLongValue();
			long difference = (checkOverflow ? checked(a - b) : (a - b));
			Int64Value result = new Int64Value();
			result.SetLongValue(difference);
			return result;
		}
		ulong ua = (ulong)((Int64Value)left).GetLongValue();
		ulong ub = (ulong)((Int64Value)right).GetLongValue();
		ulong udifference = (checkOverflow ? checked(ua - ub) : (ua - ub));
		Int64Value uresult = new Int64Value();
		uresult.SetLongValue((long)udifference);
		return uresult;
	}

	public static void Trace(string message)
	{
	}

	private void ExecuteConvertToUIntPtrChecked(TypedValue operand)
	{
		ConvertToUIntPtr(true);
	}

	private void ExecuteConvertToUInt32Checked(TypedValue operand)
	{
		ConvertToUInt32(true);
	}

	/// <summary>
	/// The value is converted through ValueFactory so that SetValue receives the array's element
	/// type.
	/// </summary>
	private void SetArrayElement(Type elementType, object value, long index, Array array)
	{
		TypedValue converted = ValueFactory.CreateValue(value, elementType);
		array.SetValue(converted.GetValue(), index);
	}

	private void BranchIfLess(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		if (IsLessThan(left, right))
		{
			uint target = ((UIntValue)operand).GetNumber();
			SetPendingTarget(target);
		}
	}

	public bool IsReady()
	{
		return ready;
	}

	private void ExecuteConvertToInt64(TypedValue operand)
	{
		ConvertTopToInt64(false);
	}

	/// <summary>
	/// In the Double and Enum branches, the checked flag only adds overflow checks on the cast to
	/// long. In the Int32 and Int64 branches, both arms of the conditional are identical.
	/// </summary>
	private void ConvertToIntPtr(bool checkOverflow)
	{
		IntPtr pointer;
		TypedValue value = PopValue();
		switch (value.GetKind())
		{
		default:
			throw new InvalidOperationException();
		case ValueKind.Double:
			pointer = (checkOverflow ? new IntPtr(checked((long)((DoubleValue)value).GetDouble())) : new IntPtr((long)((DoubleValue)value).GetDouble()));
			break;
		case ValueKind.Int32:
			pointer = (checkOverflow ? new IntPtr(((Int32Value)value).GetInt32()) : new IntPtr(((Int32Value)value).GetInt32()));
			break;
		case ValueKind.Int64:
			pointer = (checkOverflow ? new IntPtr(((Int64Value)value).GetLongValue()) : new IntPtr(((Int64Value)value).GetLongValue()));
			break;
		case ValueKind.Enum:
			pointer = (checkOverflow ? new IntPtr(checked((long)Convert.ToUInt64(((EnumValue)value).GetEnumValue()))) : new IntPtr((long)Convert.ToUInt64(((EnumValue)value).GetEnumValue())));
			break;
		}
		IntPtrValue result = new IntPtrValue();
		result.SetPointer(pointer);
		PushValue(result);
	}

	private void ExecutePop(TypedValue operand)
	{
		PopValue();
	}

	private bool ready;

	private bool stopped;

	private bool initialized;

	/// <summary>
	/// True while an exception is being unwound and no catch has taken it.
	/// </summary>
	private bool uncaught;

	/// <summary>
	/// The position of the instruction about to run, compared against the protected ranges.
	/// </summary>
	private uint position;

	/// <summary>
	/// The exception being unwound.
	/// </summary>
	private object currentException;

	private uint? pendingTarget;

	private ExecutionEngine codeReader;

	private readonly Module module = typeof(ILEvaluator).Module;

	private MethodHeader header;

	private byte[] code;

	private TypedValue[] slots;

	private TypedValue[] locals;

	private Type[] genericArgs;

	private Type[] typeArgs;

	private TimingSettings[] clauses;

	/// <summary>
	/// The source the method and its entries are read from.
	/// </summary>
	private BinaryReader source;

	/// <summary>
	/// Resolved types, fields and methods by the position of their entry.
	/// </summary>
	private readonly Dictionary<int, object> memberCache = new Dictionary<int, object>();

	private readonly Dictionary<int, Handler> handlers = new Dictionary<int, Handler>();

	private readonly Stack<PendingHandle> pendingHandles = new Stack<PendingHandle>();

	private readonly Stack<TypedValue> valueStack = new Stack<TypedValue>();

	/// <summary>
	/// One dynamic invoker per method and call form, built on the first call.
	/// </summary>
	private static readonly Dictionary<KeyValuePair<MethodBase, bool>, Func<object, object[], object>> invokers = new Dictionary<KeyValuePair<MethodBase, bool>, Func<object, object[], object>>();

	/// <summary>
	/// Every instruction has a code of its own and the kind of the operand that follows it.
	/// </summary>
	public ILEvaluator()
	{
		Register(1, ElementKind.None, ExecuteSwap);
		Register(2, ElementKind.None, ConvertToIntPtrUnsigned);
		Register(3, ElementKind.None, ExecuteShiftRightUnsigned);
		Register(4, ElementKind.None, ExecuteDuplicate);
		Register(5, ElementKind.None, ExecuteConvertToIntPtr);
		Register(6, ElementKind.Target, ExecuteBranch);
		Register(7, ElementKind.None, ExecuteStop);
		Register(8, ElementKind.Target, BranchIfNotGreater);
		Register(9, ElementKind.None, ConvertUnsignedToDouble);
		Register(10, ElementKind.None, ExecuteShiftLeft);
		Register(11, ElementKind.None, ExecuteConvertToInt16);
		Register(12, ElementKind.Method, ExecuteCall);
		Register(13, ElementKind.None, ExecuteCompareGreater);
		Register(14, ElementKind.Char, ExecuteLoadIndex);
		Register(15, ElementKind.Int32, ExecutePush);
		Register(16, ElementKind.Target, BranchIfNotLess);
		Register(17, ElementKind.None, ExecuteCompareLess);
		Register(18, ElementKind.None, ExecuteSubtractUnsignedChecked);
		Register(19, ElementKind.None, ExecuteLoadFirstArgument);
		Register(20, ElementKind.None, ExecuteUnsupported);
		Register(21, ElementKind.None, ExecuteNegate);
		Register(22, ElementKind.None, ExecuteLoadTwo);
		Register(23, ElementKind.None, ExecuteCheckFinite);
		Register(24, ElementKind.None, ExecuteLoadElementUInt16);
		Register(25, ElementKind.None, ExecuteLoadElementInt16);
		Register(26, ElementKind.None, ExecuteUnsupportedPrefix);
		Register(27, ElementKind.None, ExecuteUnsupportedOperation);
		Register(28, ElementKind.None, ExecuteConvertToUIntPtrChecked);
		Register(29, ElementKind.None, ExecuteConvertToUInt32Checked);
		Register(30, ElementKind.Target, BranchIfLess);
		Register(31, ElementKind.None, ExecuteConvertToInt64);
		Register(32, ElementKind.None, ExecutePop);
		Register(33, ElementKind.None, StoreInt64Element);
		Register(34, ElementKind.Type, LoadType);
		Register(35, ElementKind.None, StoreInt32Element);
		Register(36, ElementKind.None, SwapTopValues);
		Register(37, ElementKind.None, ExecuteEndFinally);
		Register(38, ElementKind.Char, StoreSlot);
		Register(39, ElementKind.Field, ExecuteLoadField);
		Register(40, ElementKind.None, ExecuteConvertToByte);
		Register(41, ElementKind.None, ExecuteAdd);
		Register(42, ElementKind.None, ExecuteNot);
		Register(43, ElementKind.None, ExecuteMultiplyInt64);
		Register(44, ElementKind.None, ExecuteRemainderInt64);
		Register(45, ElementKind.Target, ExecuteLeave);
	}

	private void Register(int code, ElementKind kind, Action<TypedValue> callback)
	{
		Handler handler = new Handler();
		handler.Callback = callback;
		handler.Target = new HandlerTarget(kind);
		handlers.Add(code, handler);
	}

	/// <summary>
	/// Loads a field's value; an instance field pops its object first.
	/// </summary>
	private void ExecuteLoadField(TypedValue operand)
	{
		FieldInfo field = ResolveField(((Int32Value)operand).GetInt32());
		object target = field.IsStatic ? null : ResolveValue(PopValue()).GetValue();
		PushValue(ValueFactory.CreateValue(field.GetValue(target), field.FieldType));
	}

	private void ExecuteConvertToByte(TypedValue operand)
	{
		ConvertToByte(false);
	}

	private void ExecuteAdd(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(Add(left, right, false, false));
	}

	private void ExecuteNot(TypedValue operand)
	{
		PushValue(BitwiseNot(PopValue()));
	}

	private void ExecuteMultiplyInt64(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(MultiplyInt64(left, right, false, false));
	}

	private void ExecuteRemainderInt64(TypedValue operand)
	{
		TypedValue right = PopValue();
		TypedValue left = PopValue();
		PushValue(RemainderInt64(left, right, false));
	}

	/// <summary>
	/// Leaves a protected block for the target, running the finally blocks on the way.
	/// </summary>
	private void ExecuteLeave(TypedValue operand)
	{
		Unwind(null, ((UIntValue)operand).GetNumber());
	}

	/// <summary>
	/// Ends a finally or fault block: the next pending handler or leave target runs, and with none
	/// left an uncaught exception goes on to the caller, when rethrow is set.
	/// </summary>
	private void EndFinally(bool rethrow)
	{
		uncaught &= rethrow;
		ContinueUnwinding();
	}

	private TypedValue PopValue()
	{
		return valueStack.Pop();
	}

	private void PushValue(TypedValue value)
	{
		valueStack.Push(value);
	}

	private void SwapTopTwo()
	{
		TypedValue top = PopValue();
		TypedValue below = PopValue();
		PushValue(top);
		PushValue(below);
	}

	/// <summary>
	/// A by-ref entry gives the holder it refers to; any other entry is its own value.
	/// </summary>
	private TypedValue ResolveValue(TypedValue value)
	{
		LocalValue local = value as LocalValue;
		if (local != null)
		{
			return local.GetReferencedValue();
		}
		ArrayIndexValue index = value as ArrayIndexValue;
		if (index != null)
		{
			return ResolveValue(slots[index.GetIndex()]);
		}
		return value;
	}

	/// <summary>
	/// Writes through a by-ref entry: into the holder a LocalValue refers to, or into the argument
	/// slot an ArrayIndexValue names.
	/// </summary>
	private void StoreValue(TypedValue reference, TypedValue value)
	{
		LocalValue local = reference as LocalValue;
		if (local != null)
		{
			local.GetReferencedValue().CopyFrom(value);
			return;
		}
		TypedValue slot = slots[((ArrayIndexValue)reference).GetIndex()];
		if (slot.IsEmpty())
		{
			StoreValue(slot, value);
			return;
		}
		slot.CopyFrom(value);
	}

	/// <summary>
	/// The name is the Ascii85 text of the method's position in the source, a little-endian Int32.
	/// There stand its parameters, its return type, its locals, its exception clauses and its
	/// instruction bytes, each section closed by a zero byte.
	/// </summary>
	private void LoadStream(string name, Stream stream)
	{
		source = new BinaryReader(stream);
		stream.Position = BitConverter.ToInt32(Ascii85Decoder.Decode(name), 0);
		header = new MethodHeader();
		header.SetParameters(ReadTags(source));
		ReadTerminator(source);
		header.SetReturnTypeToken(source.ReadInt32());
		ReadTerminator(source);
		header.SetLocals(ReadRecords(source));
		ReadTerminator(source);
		clauses = new TimingSettings[source.ReadInt16()];
		for (int i = 0; i < clauses.Length; i++)
		{
			TimingSettings clause = new TimingSettings();
			clause.SetKind((Endpoint)source.ReadByte());
			clause.SetTryStart(source.ReadUInt32());
			clause.SetTryEnd(source.ReadUInt32());
			clause.SetHandlerStart(source.ReadUInt32());
			clause.SetFilterStart(source.ReadUInt32());
			clause.SetCatchTypeToken(source.ReadInt32());
			clauses[i] = clause;
		}
		ReadTerminator(source);
		code = source.ReadBytes(source.ReadInt32());
		ReadTerminator(source);
		initialized = true;
	}

	private TypedRecord ReadRecord(BinaryReader reader)
	{
		TypedRecord record = new TypedRecord();
		record.SetTypeToken(reader.ReadInt32());
		return record;
	}

	private EntryRecord ReadEntry(int token)
	{
		source.BaseStream.Position = token;
		return ReadEntry(source);
	}

	/// <summary>
	/// A kind byte, then a token, or a DiagnosticFrame byte and the data of that frame. Entries
	/// inside data are tokens holding the position of another entry.
	/// </summary>
	private EntryRecord ReadEntry(BinaryReader reader)
	{
		EntryRecord entry = new EntryRecord();
		entry.SetEntryKind((EntryKind)reader.ReadByte());
		if (entry.GetEntryKind() == EntryKind.Token)
		{
			entry.SetToken(reader.ReadInt32());
			return entry;
		}
		switch ((DiagnosticFrame)reader.ReadByte())
		{
		case DiagnosticFrame.Group:
		{
			ItemGroup group = new ItemGroup();
			group.SetLabel(reader.ReadString());
			group.SetTypeArgumentIndex(reader.ReadInt32());
			group.SetMethodArgumentIndex(reader.ReadInt32());
			group.SetItems(ReadEntries(reader));
			entry.SetData(group);
			break;
		}
		case DiagnosticFrame.Field:
		{
			FieldReference field = new FieldReference();
			field.SetDeclaringEntry(ReadEntry(reader));
			field.SetStatic(reader.ReadBoolean());
			field.SetName(reader.ReadString());
			entry.SetData(field);
			break;
		}
		case DiagnosticFrame.Method:
		{
			MethodReference method = new MethodReference();
			method.SetDeclaringEntry(ReadEntry(reader));
			method.SetStatic(reader.ReadBoolean());
			method.SetName(reader.ReadString());
			method.SetParameterEntries(ReadEntries(reader));
			entry.SetData(method);
			break;
		}
		case DiagnosticFrame.String:
			entry.SetData(reader.ReadString());
			break;
		default:
			throw new InvalidDataException();
		}
		return entry;
	}

	private EntryRecord[] ReadEntries(BinaryReader reader)
	{
		EntryRecord[] entries = new EntryRecord[reader.ReadInt16()];
		for (int i = 0; i < entries.Length; i++)
		{
			entries[i] = ReadEntry(reader);
		}
		return entries;
	}

	/// <summary>
	/// A type by name takes its generic arguments from the group's items; a start or end index
	/// names a generic parameter of the type or of the method instead. Cached like ResolveField.
	/// </summary>
	private Type ResolveType(int token)
	{
		lock (memberCache)
		{
			bool cacheEnabled = initialized;
			object cached;
			if (cacheEnabled && memberCache.TryGetValue(token, out cached))
			{
				return (Type)cached;
			}
			EntryRecord entry = ReadEntry(token);
			if (entry.GetEntryKind() == EntryKind.Token)
			{
				return module.ResolveType(entry.GetToken(), typeArgs, genericArgs);
			}
			ItemGroup group = (ItemGroup)entry.GetData();
			Type type;
			if (group.GetTypeArgumentIndex() >= 0)
			{
				type = typeArgs[group.GetTypeArgumentIndex()];
			}
			else if (group.GetMethodArgumentIndex() >= 0)
			{
				type = genericArgs[group.GetMethodArgumentIndex()];
			}
			else
			{
				type = Type.GetType(group.GetLabel(), true);
				if (group.GetItems().Length > 0)
				{
					type = type.MakeGenericType(Array.ConvertAll(group.GetItems(), item => ResolveType(item.GetToken())));
				}
			}
			if (cacheEnabled)
			{
				memberCache.Add(token, type);
			}
			return type;
		}
	}

	/// <summary>
	/// A method reference names a method, or with the constructor name a constructor, by its
	/// parameter types. Cached like ResolveField.
	/// </summary>
	private MethodBase ResolveMethodBase(int token)
	{
		lock (memberCache)
		{
			bool cacheEnabled = initialized;
			object cached;
			if (cacheEnabled && memberCache.TryGetValue(token, out cached))
			{
				return (MethodBase)cached;
			}
			EntryRecord entry = ReadEntry(token);
			if (entry.GetEntryKind() == EntryKind.Token)
			{
				return module.ResolveMethod(entry.GetToken(), typeArgs, genericArgs);
			}
			MethodReference reference = (MethodReference)entry.GetData();
			Type declaringType = ResolveType(reference.GetDeclaringEntry().GetToken());
			Type[] parameterTypes = Array.ConvertAll(reference.GetParameterEntries(), item => ResolveType(item.GetToken()));
			BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic;
			flags = (reference.IsStatic() ? (BindingFlags.Static | flags) : (BindingFlags.Instance | flags));
			MethodBase method;
			if (reference.GetName() == ConstructorInfo.ConstructorName)
			{
				method = declaringType.GetConstructor(flags, null, parameterTypes, null);
			}
			else
			{
				method = declaringType.GetMethod(reference.GetName(), flags, null, parameterTypes, null);
			}
			if (cacheEnabled)
			{
				memberCache.Add(token, method);
			}
			return method;
		}
	}

	/// <summary>
	/// One slot a parameter, holding the caller's argument. A by-ref parameter's slot is a
	/// LocalValue, whose holder Execute copies back into the caller's array.
	/// </summary>
	private TypedValue[] BuildArguments(object[] arguments)
	{
		ValueTag[] tags = header.GetParameters();
		TypedValue[] result = new TypedValue[tags.Length];
		for (int i = 0; i < tags.Length; i++)
		{
			Type type = ResolveType(tags[i].GetTypeToken());
			if (tags[i].IsByRef())
			{
				LocalValue local = new LocalValue();
				local.SetReferencedValue(ValueFactory.CreateValue(arguments[i], type.GetElementType()));
				result[i] = local;
			}
			else
			{
				result[i] = ValueFactory.CreateValue(arguments[i], type);
			}
		}
		return result;
	}

	private TypedValue[] CreateLocals()
	{
		TypedRecord[] records = header.GetLocals();
		TypedValue[] locals = new TypedValue[records.Length];
		for (int i = 0; i < records.Length; i++)
		{
			locals[i] = ValueFactory.CreateValue(null, ResolveType(records[i].GetTypeToken()));
		}
		return locals;
	}

	/// <summary>
	/// Runs instructions until ExecuteStop, moving to a pending target before the next one. An
	/// exception thrown by an instruction is unwound through the clauses; one that none catches
	/// leaves this method.
	/// </summary>
	private void RunWithRecovery()
	{
		while (!stopped)
		{
			try
			{
				if (pendingTarget.HasValue)
				{
					position = pendingTarget.Value;
					codeReader.GetStream().SetPosition(position);
					pendingTarget = null;
				}
				InvokeHandler();
			}
			catch (Exception ex)
			{
				Unwind(ex, 0);
			}
		}
	}

	private void SetPendingTarget(uint target)
	{
		pendingTarget = target;
	}

	/// <summary>
	/// A protected range starts at its first instruction and ends before the position past it.
	/// </summary>
	private static bool IsInRange(uint position, uint start, uint end)
	{
		return position >= start && position < end;
	}

	private void ThrowException(object exception)
	{
		ExceptionDispatchInfo.Capture((Exception)exception).Throw();
	}

	private void TraceException(Exception exception)
	{
		Trace(Convert.ToString(exception));
	}

	/// <summary>
	/// Nullable members and constructors are answered without an invoker; any other method runs
	/// through its dynamic invoker, which copies by-ref arguments back into the array.
	/// </summary>
	private object InvokeCachedMethod(MethodBase method, object target, object[] arguments, bool virtualCall)
	{
		object result = null;
		if (TryInvokeNullableMember(method, target, ref result))
		{
			return result;
		}
		if (method.IsConstructor)
		{
			return InvokeOrCreate(method, target, arguments);
		}
		KeyValuePair<MethodBase, bool> key = new KeyValuePair<MethodBase, bool>(method, virtualCall);
		Func<object, object[], object> invoker;
		lock (invokers)
		{
			if (!invokers.TryGetValue(key, out invoker))
			{
				invoker = BuildInvoker((MethodInfo)method, virtualCall);
				invokers.Add(key, invoker);
			}
		}
		return invoker(target, arguments);
	}

	private static Func<object, object[], object> BuildInvoker(MethodInfo method, bool virtualCall)
	{
		DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, typeof(object), new Type[] { typeof(object), typeof(object[]) }, typeof(ILEvaluator).Module, true);
		ILGenerator generator = dynamicMethod.GetILGenerator();
		ParameterInfo[] parameters = method.GetParameters();
		LocalBuilder[] references = new LocalBuilder[parameters.Length];
		if (!method.IsStatic)
		{
			generator.Emit(OpCodes.Ldarg_0);
			generator.Emit(method.DeclaringType.IsValueType ? OpCodes.Unbox : OpCodes.Castclass, method.DeclaringType);
		}
		for (int i = 0; i < parameters.Length; i++)
		{
			Type type = parameters[i].ParameterType;
			Type elementType = type.IsByRef ? type.GetElementType() : type;
			generator.Emit(OpCodes.Ldarg_1);
			EmitLoadConstant(generator, i);
			generator.Emit(OpCodes.Ldelem_Ref);
			generator.Emit(elementType.IsValueType ? OpCodes.Unbox_Any : OpCodes.Castclass, elementType);
			if (type.IsByRef)
			{
				references[i] = generator.DeclareLocal(elementType);
				generator.Emit(OpCodes.Stloc, references[i]);
				generator.Emit(OpCodes.Ldloca, references[i]);
			}
		}
		generator.Emit((virtualCall && method.IsVirtual) ? OpCodes.Callvirt : OpCodes.Call, method);
		if (method.ReturnType == typeof(void))
		{
			generator.Emit(OpCodes.Ldnull);
		}
		else if (method.ReturnType.IsValueType)
		{
			generator.Emit(OpCodes.Box, method.ReturnType);
		}
		for (int i = 0; i < references.Length; i++)
		{
			if (references[i] != null)
			{
				generator.Emit(OpCodes.Ldarg_1);
				EmitLoadConstant(generator, i);
				generator.Emit(OpCodes.Ldloc, references[i]);
				if (references[i].LocalType.IsValueType)
				{
					generator.Emit(OpCodes.Box, references[i].LocalType);
				}
				generator.Emit(OpCodes.Stelem_Ref);
			}
		}
		generator.Emit(OpCodes.Ret);
		return (Func<object, object[], object>)dynamicMethod.CreateDelegate(typeof(Func<object, object[], object>));
	}

	/// <summary>
	/// An enum becomes the Int32 or Int64 of its underlying width; any other value is returned
	/// as it is.
	/// </summary>
	private static TypedValue WidenEnum(TypedValue value)
	{
		if (value.GetKind() != ValueKind.Enum)
		{
			return value;
		}
		Type underlyingType = Enum.GetUnderlyingType(value.GetValue().GetType());
		if (underlyingType != typeof(long) && underlyingType != typeof(ulong))
		{
			Int32Value narrow = new Int32Value();
			narrow.SetInt32(Convert.ToInt32(value.GetValue()));
			return narrow;
		}
		Int64Value wide = new Int64Value();
		wide.SetLongValue(Convert.ToInt64(value.GetValue()));
		return wide;
	}

	/// <summary>
	/// An Int32 is sign-extended to Int64, as Add does; only Int32 and Int64 are accepted.
	/// </summary>
	private static TypedValue WidenInt32(TypedValue value)
	{
		if (value.GetKind() == ValueKind.Int64)
		{
			return value;
		}
		if (value.GetKind() != ValueKind.Int32)
		{
			throw new InvalidOperationException();
		}
		Int64Value wide = new Int64Value();
		wide.SetLongValue(((Int32Value)value).GetInt32());
		return wide;
	}

	/// <summary>
	/// Int32 - Int32 stays Int32, doubles stay double, and any mix with Int64 goes through
	/// SubtractInt64. Unsigned reads the int bits as uint, so a checked 0 - 1 throws.
	/// </summary>
	private static TypedValue SubtractValues(TypedValue left, TypedValue right, bool checkOverflow, bool unsigned)
	{
		left = WidenEnum(left);
		right = WidenEnum(right);
		if (left.GetKind() == ValueKind.Int32 && right.GetKind() == ValueKind.Int32)
		{
			int a = ((Int32Value)left).GetInt32();
			int b = ((Int32Value)right).GetInt32();
			int difference;
			if (unsigned)
			{
				difference = (int)(checkOverflow ? checked((uint)a - (uint)b) : ((uint)a - (uint)b));
			}
			else
			{
				difference = (checkOverflow ? checked(a - b) : (a - b));
			}
			Int32Value result = new Int32Value();
			result.SetInt32(difference);
			return result;
		}
		if (left.GetKind() == ValueKind.Double && right.GetKind() == ValueKind.Double)
		{
			DoubleValue result = new DoubleValue();
			result.SetDouble(((DoubleValue)left).GetDouble() - ((DoubleValue)right).GetDouble());
			return result;
		}
		return SubtractInt64(WidenInt32(left), WidenInt32(right), checkOverflow, unsigned);
	}

	/// <summary>
	/// As ShiftLeft, with the unsigned variant shifting in zeros.
	/// </summary>
	private TypedValue ShiftRight(TypedValue value, TypedValue shift, bool unsigned)
	{
		if (shift.GetKind() == ValueKind.Enum)
		{
			Int32Value amount = new Int32Value();
			amount.SetInt32(Convert.ToInt32(shift.GetValue()));
			return ShiftRight(value, amount, unsigned);
		}
		if (shift.GetKind() == ValueKind.Int32)
		{
			int count = ((Int32Value)shift).GetInt32();
			value = WidenEnum(value);
			if (value.GetKind() == ValueKind.Int32)
			{
				int number = ((Int32Value)value).GetInt32();
				Int32Value result = new Int32Value();
				result.SetInt32(unsigned ? (int)((uint)number >> count) : (number >> count));
				return result;
			}
			if (value.GetKind() == ValueKind.Int64)
			{
				long number = ((Int64Value)value).GetLongValue();
				Int64Value result = new Int64Value();
				result.SetLongValue(unsigned ? (long)((ulong)number >> count) : (number >> count));
				return result;
			}
		}
		throw new InvalidOperationException();
	}

	private static TypedValue Negate(TypedValue value)
	{
		value = WidenEnum(value);
		switch (value.GetKind())
		{
		case ValueKind.Int32:
		{
			Int32Value result = new Int32Value();
			result.SetInt32(-((Int32Value)value).GetInt32());
			return result;
		}
		case ValueKind.Int64:
		{
			Int64Value result = new Int64Value();
			result.SetLongValue(-((Int64Value)value).GetLongValue());
			return result;
		}
		case ValueKind.Double:
		{
			DoubleValue result = new DoubleValue();
			result.SetDouble(-((DoubleValue)value).GetDouble());
			return result;
		}
		default:
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// The order of two values, or null when a double is NaN. Unsigned reads integer bits as
	/// unsigned; objects order only null before non-null, for the not-null test.
	/// </summary>
	private static int? CompareNumbers(TypedValue left, TypedValue right, bool unsigned)
	{
		left = WidenEnum(left);
		right = WidenEnum(right);
		if (left.GetKind() == ValueKind.Double && right.GetKind() == ValueKind.Double)
		{
			double a = ((DoubleValue)left).GetDouble();
			double b = ((DoubleValue)right).GetDouble();
			if (double.IsNaN(a) || double.IsNaN(b))
			{
				return null;
			}
			return a.CompareTo(b);
		}
		if (left.GetKind() == ValueKind.Object && right.GetKind() == ValueKind.Object)
		{
			return (left.GetValue() != null).CompareTo(right.GetValue() != null);
		}
		if (left.GetKind() == ValueKind.Int32 && right.GetKind() == ValueKind.Int32)
		{
			int a = ((Int32Value)left).GetInt32();
			int b = ((Int32Value)right).GetInt32();
			return unsigned ? ((uint)a).CompareTo((uint)b) : a.CompareTo(b);
		}
		long wideA = ((Int64Value)WidenInt32(left)).GetLongValue();
		long wideB = ((Int64Value)WidenInt32(right)).GetLongValue();
		return unsigned ? ((ulong)wideA).CompareTo((ulong)wideB) : wideA.CompareTo(wideB);
	}

	/// <summary>
	/// Signed, and false when a double is NaN.
	/// </summary>
	private static bool IsGreaterThan(TypedValue left, TypedValue right)
	{
		return CompareNumbers(left, right, false) > 0;
	}

	/// <summary>
	/// Unsigned, and true when a double is NaN.
	/// </summary>
	private static bool IsGreaterThanUnsigned(TypedValue left, TypedValue right)
	{
		int? order = CompareNumbers(left, right, true);
		return !order.HasValue || order.Value > 0;
	}

	/// <summary>
	/// Signed, and false when a double is NaN.
	/// </summary>
	private static bool IsLessThan(TypedValue left, TypedValue right)
	{
		return CompareNumbers(left, right, false) < 0;
	}

	/// <summary>
	/// Signed, and true when a double is NaN, so that a branch on its negation is taken only for
	/// ordered values.
	/// </summary>
	private static bool IsLessThanOrUnordered(TypedValue left, TypedValue right)
	{
		int? order = CompareNumbers(left, right, false);
		return !order.HasValue || order.Value < 0;
	}

	/// <summary>
	/// As ConvertToByte, to a short that the stack holds as Int32. Checked, the source is read as
	/// signed.
	/// </summary>
	private void ConvertToInt16(bool checkOverflow)
	{
		TypedValue value = WidenEnum(PopValue());
		short result;
		switch (value.GetKind())
		{
		case ValueKind.Double:
			result = checkOverflow ? checked((short)((DoubleValue)value).GetDouble()) : (short)((DoubleValue)value).GetDouble();
			break;
		case ValueKind.Int32:
			result = checkOverflow ? checked((short)((Int32Value)value).GetInt32()) : (short)((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = checkOverflow ? checked((short)((Int64Value)value).GetLongValue()) : (short)((Int64Value)value).GetLongValue();
			break;
		default:
			throw new InvalidOperationException();
		}
		Int32Value converted = new Int32Value();
		converted.SetInt32(result);
		PushValue(converted);
	}

	/// <summary>
	/// An Int32 is sign-extended; a double is truncated, and checked throws when it is out of
	/// range.
	/// </summary>
	private void ConvertTopToInt64(bool checkOverflow)
	{
		TypedValue value = WidenEnum(PopValue());
		long result;
		switch (value.GetKind())
		{
		case ValueKind.Double:
			result = checkOverflow ? checked((long)((DoubleValue)value).GetDouble()) : (long)((DoubleValue)value).GetDouble();
			break;
		case ValueKind.Int32:
			result = ((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = ((Int64Value)value).GetLongValue();
			break;
		default:
			throw new InvalidOperationException();
		}
		Int64Value converted = new Int64Value();
		converted.SetLongValue(result);
		PushValue(converted);
	}

	/// <summary>
	/// Checked, a negative source throws OverflowException; unchecked, it is sign-extended and
	/// read as unsigned.
	/// </summary>
	private void ConvertToUIntPtr(bool checkOverflow)
	{
		TypedValue value = WidenEnum(PopValue());
		ulong result;
		switch (value.GetKind())
		{
		case ValueKind.Double:
			result = checkOverflow ? checked((ulong)((DoubleValue)value).GetDouble()) : (ulong)((DoubleValue)value).GetDouble();
			break;
		case ValueKind.Int32:
			result = checkOverflow ? checked((ulong)((Int32Value)value).GetInt32()) : (ulong)((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = checkOverflow ? checked((ulong)((Int64Value)value).GetLongValue()) : (ulong)((Int64Value)value).GetLongValue();
			break;
		default:
			throw new InvalidOperationException();
		}
		NativeUIntValue converted = new NativeUIntValue();
		converted.SetMagnitude(new UIntPtr(result));
		PushValue(converted);
	}

	/// <summary>
	/// Checked, a negative source or one beyond 32 bits throws OverflowException. The result is
	/// held as Int32, as the stack holds it.
	/// </summary>
	private void ConvertToUInt32(bool checkOverflow)
	{
		TypedValue value = WidenEnum(PopValue());
		uint result;
		switch (value.GetKind())
		{
		case ValueKind.Double:
			result = checkOverflow ? checked((uint)((DoubleValue)value).GetDouble()) : (uint)((DoubleValue)value).GetDouble();
			break;
		case ValueKind.Int32:
			result = checkOverflow ? checked((uint)((Int32Value)value).GetInt32()) : (uint)((Int32Value)value).GetInt32();
			break;
		case ValueKind.Int64:
			result = checkOverflow ? checked((uint)((Int64Value)value).GetLongValue()) : (uint)((Int64Value)value).GetLongValue();
			break;
		default:
			throw new InvalidOperationException();
		}
		Int32Value converted = new Int32Value();
		converted.SetInt32((int)result);
		PushValue(converted);
	}

	/// <summary>
	/// The stack holds array, then index. The element is read as the given type and pushed as
	/// Int32.
	/// </summary>
	private void LoadArrayElement(Type type)
	{
		long index = PopInt64();
		Array array = (Array)PopValue().GetValue();
		object element = ValueFactory.CreateValue(array.GetValue(index), type).GetValue();
		PushValue(ValueFactory.CreateValue(element, typeof(int)));
	}
}
