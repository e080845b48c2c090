namespace FirstPersonView;

// Named by LethalConfigCompat's menu cases only; no setting uses it
public enum HeldItemFadeMode
{
}
