// Stand-in for the DOTween library (DG.Tweening): nothing is animated; a fade sets its end value
// at once, and loops and kills have nothing left to do.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public enum LoopType { Yoyo }

    public class Tween { }

    public static class DOTween
    {
        public static void Init() { }
    }

    public static class ShortcutExtensions
    {
        public static Tween DOFade(this Image target, float endValue, float duration)
        {
            var color = target.color;
            color.a = endValue;
            target.color = color;
            return new Tween();
        }

        public static T SetLoops<T>(this T tween, int loops, LoopType loopType) where T : Tween => tween;
        public static int DOKill(this Component target) => 0;
    }
}
