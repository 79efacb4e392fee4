/*
 * Serves a stored email's rendered body and its attachment files through EmailClientLogic,
 * answering 404 when nothing matches.
 */
using Microsoft.AspNetCore.Mvc;

namespace Talrenia.EmailNote.Example.Controllers;

public class EmailClientController : Controller
{
    private readonly EmailClientLogic logic;

    public EmailClientController(EmailClientLogic logic)
    {
        this.logic = logic;
    }

    public virtual async Task<IActionResult> _EmailAttachment(int id)
    {
        // The cast gives the null result a type that NotFound can fill in for, so a missing
        // attachment answers 404.
        return (IActionResult?)await logic.GetEmailAttachment(id) ?? NotFound();
    }

    public virtual async Task<IActionResult> Body(int id)
    {
        var email = await logic.db.EmailNote.FindAsync(id);
        return email == null ? NotFound() : Content(await logic.GetEmailBody(email), "text/html");
    }
}
