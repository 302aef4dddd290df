// Stand-in for the game's InputKey enum (the game is not available here): the input actions the mod asks
// about.
public enum InputKey
{
	Back
}
