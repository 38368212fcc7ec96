/*
 * Carries the outcome of loading activation settings: an approved flag, a reactivated flag and a
 * message. Each has its own setter and starts as false or null until set.
 */
namespace ActivationModels;

public class ActivationResult
{
    private bool _isApproved;
    private string _message;
    private bool _isReactivated;

    public bool IsApproved()
    {
        return _isApproved;
    }

    public void SetApproved(bool value)
    {
        _isApproved = value;
    }

    public string GetMessage()
    {
        return _message;
    }

    public void SetMessage(string value)
    {
        _message = value;
    }

    public bool IsReactivated()
    {
        return _isReactivated;
    }

    public void SetReactivated(bool value)
    {
        _isReactivated = value;
    }
}
