internal static class EmptyArrayHolder<T>
{
    public static readonly T[] Instance = new T[0];
}
