// Stand-in for DOTween's easing names (DG.Tweening.Ease): only the value the project sets.
namespace DG.Tweening
{
    public enum Ease
    {
        Unset
    }
}
