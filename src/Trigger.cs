namespace FirstPersonView;

// What releases the camera from a pose: nothing, or the quicklooked gestures (hurt, gun overheat)
internal enum Trigger
{
    None,
    Quick
}
