/*
 * Waits the given seconds, rounded down to whole milliseconds.
 */
using Cysharp.Threading.Tasks;

public static class Cutscene
{
    public static UniTask Wait(float seconds) => UniTask.Delay((int)(seconds * 1000f));
}
