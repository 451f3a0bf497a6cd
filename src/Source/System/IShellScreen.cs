/// A screen of the shell, registered with ShellMain: Frame runs it once a frame, Interrupt asks it to close and
/// go to the message given (the window menu's commands do). A screen leaves by cleaning up, unregistering and
/// posting where it goes next.
public interface IShellScreen {
	void Frame(float deltaTime);

	void Interrupt(ShellMessage message);
}
