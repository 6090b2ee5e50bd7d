// The core extensions' static helpers, and the names under which game files import the core extensions.
// The extension methods themselves are in the global AoitiExtensions, which every file sees, so these names hold nothing:
//  - `using CoreExtentions;` (at file level) names the namespace CoreExtentions.
//  - `using static CoreExtentions;` inside `namespace Aoiti.Traits` finds the class Aoiti.CoreExtentions first,
//    because a using directive inside a namespace looks its name up in the enclosing namespaces before the global one.
//  - `using static Aoiti.Extensions.SpriteExt;` names the class Aoiti.Extensions.SpriteExt.

public static class MathExtentions {
	/// <summary>
	/// The n-th Fibonacci number: 0, 1, 1, 2, 3, 5, 8... for n = 0, 1, 2...
	/// </summary>
	public static long GetFibonacciNumber(int n) {
		long current = 0, next = 1;
		for (int i = 0; i < n; i++)
			(current, next) = (next, current + next);
		return current;
	}
}

namespace CoreExtentions
{
}

namespace Aoiti
{
	public static class CoreExtentions {
	}
}

namespace Aoiti.Extensions
{
	public static class SpriteExt {
	}
}
