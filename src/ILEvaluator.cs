using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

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
		if (!(elementType == typeof(long)))
		{
			if (!(elementType == typeof(ulong)))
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
		lock (stringCache)
		{
			bool cacheEnabled = initialized;
			object cached;
			if (cacheEnabled && stringCache.TryGetValue(token, out cached))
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
				stringCache.Add(token, field);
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
			pointer = new IntPtr(checked((long)(uint)((Int32Value)value).GetInt32()));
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
		TypedRecord[] records = new TypedRecord[(int)reader.ReadInt16()];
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
			if (isBusy)
			{
				counter = clock.GetStream().GetPosition();
				ThrowException(context);
			}
		}
		else
		{
			PendingHandle handle = pendingHandles.Pop();
			if (handle.GetSlotValue() == null)
			{
				ValueStack.Clear();
			}
			else
			{
				ObjectValue value = new ObjectValue();
				value.SetValue(handle.GetSlotValue());
				PushValue(value);
			}
			SetPendingTarget(handle.GetIndex());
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
			DoubleValue2 value = new DoubleValue2();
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
		bool branch = (left.GetKind() == ValueKind.Double) ? (!IsGreaterThan(left, right)) : (!CompareValues(left, right));
		if (branch)
		{
			uint target = ((UIntValue)operand).GetNumber();
			SetPendingTarget(target);
		}
	}

	private ValueTag[] ReadTags(BinaryReader reader)
	{
		ValueTag[] tags = new ValueTag[(int)reader.ReadInt16()];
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
		context = exception;
		if (hasException)
		{
			pendingHandles.Clear();
		}
		isBusy = hasException;
		if (!hasException)
		{
			PendingHandle handle = new PendingHandle();
			handle.SetIndex(target);
			pendingHandles.Push(handle);
		}
		// Only regions covering the current position take part. Their handles are pushed in table
		// order and therefore run in reverse.
		foreach (TimingSettings entry in methodTable)
		{
			if (!IsInRange(counter, entry.GetMinDelay(), entry.GetMaxDelay()))
			{
				continue;
			}
			switch (entry.GetSource())
			{
			case Endpoint.Finally:
				// On a normal leave, a finally runs only when the target lies outside its
				// protected range.
				if (hasException || !IsInRange(target, entry.GetMinDelay(), entry.GetMaxDelay()))
				{
					PendingHandle handle = new PendingHandle();
					handle.SetIndex(entry.GetGuardTime());
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Fault:
				if (hasException)
				{
					PendingHandle handle = new PendingHandle();
					handle.SetIndex(entry.GetGuardTime());
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Filter:
				if (hasException)
				{
					PendingHandle handle = new PendingHandle();
					handle.SetIndex(entry.GetHoldTime());
					handle.SetSlotValue(exception);
					pendingHandles.Push(handle);
				}
				break;
			case Endpoint.Catch:
				if (hasException)
				{
					Type exceptionType = exception.GetType();
					Type caughtType = ResolveType(entry.GetCount());
					if (exceptionType == caughtType || exceptionType.IsSubclassOf(caughtType))
					{
						PendingHandle handle = new PendingHandle();
						handle.SetIndex(entry.GetGuardTime());
						handle.SetSlotValue(exception);
						pendingHandles.Push(handle);
						// A matching catch ends the exception state, so ContinueUnwinding does not
						// rethrow after the handlers.
						isBusy = false;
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
			SerializeException(inner);
			throw inner;
		}
		foreach (KeyValuePair<int, TypedValue> reference in references)
		{
			StoreValue(reference.Value, ValueFactory.CreateValue(arguments[reference.Key], null));
		}
		PushValue(ValueFactory.CreateValue(result, declaringType));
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
		if (!IsLessThan2(left, right))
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
		globals = CreateLocals();
		ByteStreamReader stream = new ByteStreamReader(Payload);
		try
		{
			ExecutionEngine reader;
			clock = reader = new ExecutionEngine(stream);
			using (reader)
			{
				// State is reset before every run, so one instance can execute repeatedly.
				stopped = false;
				pendingToken = null;
				ValueStack.Clear();
				RunWithRecovery();
			}
		}
		finally
		{
			((IDisposable)stream).Dispose();
		}
		// Parameters flagged in the secondary items are by-ref. Their final values are copied back
		// into the caller's arguments array.
		for (int i = 0; i < header.GetSecondaryItems().Length; i++)
		{
			ValueTag tag = header.GetSecondaryItems()[i];
			if (tag.GetFlag())
			{
				LocalValue local = (LocalValue)slots[i];
				Type parameterType = ResolveType(tag.GetTypeToken());
				object value = ValueFactory.CreateValue(null, parameterType.GetElementType()).CopyFrom(local.GetReferencedValue()).GetValue();
				arguments[i] = value;
			}
		}
		Type returnType = ResolveType(header.GetLimit());
		// The result is null for void methods and also when the stack ends up empty.
		if (!(returnType != typeof(void)) || 0 >= ValueStack.Count)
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
		PushValue(EmitNegate(value));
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
		tag.SetFlag(reader.ReadBoolean());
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
				TypedValue source = value;
				Int32Value amount = new Int32Value();
				amount.SetInt32(Convert.ToInt32(shift.GetValue()));
				return ShiftLeft(source, amount);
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
				TypedValue source = value;
				Int32Value amount = new Int32Value();
				amount.SetInt32(Convert.ToInt32(shift.GetValue()));
				return ShiftLeft(source, amount);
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
		int token = clock.ReadIntValue();
		Handler handler;
		if (!handlers.TryGetValue(token, out handler))
		{
			throw new InvalidOperationException(ResourceStrings.ResolveString(-2051014185));
		}
		// The counter is updated only after the handler runs, to the position past the operand.
		// Unwind compares that value against the protected ranges.
		handler.Callback(ReadOperand(clock, handler.Target.GetElementKind()));
		counter = clock.GetStream().GetPosition();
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
		EmitConvertToUIntPtr(true);
	}

	private void ExecuteConvertToUInt32Checked(TypedValue operand)
	{
		EmitConvertToUInt32(true);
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
}
