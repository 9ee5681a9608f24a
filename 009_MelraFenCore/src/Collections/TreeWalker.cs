namespace MelraFen.Core.Collections;

/// <summary>
/// 트리 순회 공용 헬퍼.
/// </summary>
public static class TreeWalker
{
    /// <summary>
    /// 주어진 루트들로부터 합성(Composite) 트리를 깊이우선으로 순회하며 모든 노드를 내보낸다.
    /// <para>형제 순서는 <paramref name="children"/> 이 반환하는 순서를 그대로 보존한다
    /// (스택에 역순으로 push). <paramref name="roots"/> 가 null 이면 빈 시퀀스.</para>
    /// </summary>
    public static IEnumerable<T> Flatten<T>(
        IEnumerable<T> roots,
        Func<T, IEnumerable<T>> children)
    {
        // A null roots argument yields nothing, and children is validated only after that check
        // and only once enumeration starts.
        if (roots is null) yield break;
        ArgumentNullException.ThrowIfNull(children);

        // Roots are pushed in reverse so the first root is popped first, giving pre-order in the
        // given order.
        var stack = new Stack<T>(roots.Reverse());

        while (stack.Count > 0)
        {
            T node = stack.Pop();
            yield return node;

            var childNodes = children(node);
            // A node whose children delegate returns null is treated as a leaf.
            if (childNodes is null) continue;
            foreach (var child in childNodes.Reverse())
                stack.Push(child);
        }
    }
}
