// Stand-in for Valheim's Hoverable and Interactable: what the player's crosshair can name and use.
public interface Hoverable
{
	string GetHoverText();
	string GetHoverName();
}

public interface Interactable
{
	bool Interact(Humanoid user, bool hold, bool alt);
	bool UseItem(Humanoid user, ItemDrop.ItemData item);
}
