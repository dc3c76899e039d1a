// Stand-in for the recovery media server, which can't be reached from here: it serves wwwroot as
// static files (the PN lists and one image folder), answering byte ranges so downloads can resume.
using Microsoft.AspNetCore.Builder;

var app = WebApplication.Create(args);
app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });
app.Run();
