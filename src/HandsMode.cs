namespace FirstPersonView;

// Which arms the first-person view uses while an item is held
public enum HandsMode
{
    Vanilla,
    ThirdPerson,
    Hybrid
}
