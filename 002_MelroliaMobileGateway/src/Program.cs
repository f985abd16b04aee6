/*
 * Registers controllers, one shared SessionStore and a per-request MelroliaRepository;
 * CorrelationAndSessionMiddleware is added ahead of the mapped controllers in the pipeline.
 */
using Melrolia.MobileGateway.Data;
using Melrolia.MobileGateway.Security;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllers();
builder.Services.AddSingleton<SessionStore>();
builder.Services.AddScoped<MelroliaRepository>();

var app = builder.Build();
app.UseMiddleware<CorrelationAndSessionMiddleware>();
app.MapControllers();
app.Run();
