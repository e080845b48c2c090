namespace FirstPersonView;

// The body group a pose key belongs to
internal enum Posture
{
    Standing,
    Crouch,
    Other
}
