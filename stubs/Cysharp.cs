// Stand-in for Cysharp's UniTask (not served by the NuGet registry here): an awaitable result, as
// the pickers return it.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Cysharp.Threading.Tasks
{
    public readonly struct UniTask<T>
    {
        readonly T result;

        public UniTask(T result) { this.result = result; }

        public TaskAwaiter<T> GetAwaiter() => Task.FromResult(result).GetAwaiter();
    }

    public static class UniTask
    {
        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);
    }
}
