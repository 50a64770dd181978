/*
 * Maps string ids, compared without regard to case, to tutorial actions and validation checks;
 * registering an id again replaces its entry. A blank or unregistered id never fails: ExecuteAsync
 * returns a completed task, and IsValid returns true.
 */
namespace BlendDock.App.Onboarding;

public sealed class TutorialActionRegistry
{
	private readonly Dictionary<string, Func<Task>> actions = new(StringComparer.OrdinalIgnoreCase);
	public void Register(string id, Func<Task> action) => actions[id] = action;
	public Task ExecuteAsync(string id) => !string.IsNullOrWhiteSpace(id) && actions.TryGetValue(id, out var action) ? action() : Task.CompletedTask;
}

public sealed class TutorialValidationRegistry
{
	private readonly Dictionary<string, Func<bool>> validations = new(StringComparer.OrdinalIgnoreCase);
	public void Register(string id, Func<bool> validation) => validations[id] = validation;
	public bool IsValid(string id) => string.IsNullOrWhiteSpace(id) || !validations.TryGetValue(id, out var validation) || validation();
}
