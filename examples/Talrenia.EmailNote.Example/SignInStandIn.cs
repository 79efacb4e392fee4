// Stand-in for the host's sign-in: signs every request in as the user that the setting "UserName" names.
using System.Security.Claims;

namespace Talrenia.EmailNote.Example;

public static class SignInStandIn
{
    public static IApplicationBuilder UseSignInStandIn(this IApplicationBuilder app, string userName)
    {
        return app.Use((context, next) =>
        {
            // A fresh principal on each request, with only a name claim. The context's UserName
            // and the per-user email settings are looked up by this name.
            context.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, userName) }, "SignInStandIn"));
            return next(context);
        });
    }
}
