namespace Talrenia.EmailNote.Mvc.Helpers;

/// <summary>
/// Базовый класс, на котором будут основываться все основные классы приложения.
/// </summary>
public abstract class BaseEmailNoteLogic
{
    /// <summary>
    /// Protected, so only derived classes can call this constructor.
    /// </summary>
    protected BaseEmailNoteLogic()
    {
    }
}
