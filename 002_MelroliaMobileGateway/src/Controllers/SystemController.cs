/*
 * Provides system endpoints: health and capabilities reports, which make no RequireUser call, and
 * a download that builds a Windows batch file. The batch file puts a desktop shortcut to this web
 * app on the user's desktop and then opens it. The target address comes from the url query value,
 * cut down to scheme and authority, or from the current request. The script is returned as UTF-8
 * bytes.
 */
using Melrolia.MobileGateway.Data;
using Microsoft.AspNetCore.Mvc;
using Melrolia.MobileGateway.Models;

namespace Melrolia.MobileGateway.Controllers;

[Route("api/v1/system")]
public sealed class SystemController : MelroliaControllerBase
{
    private readonly MelroliaRepository _repository;

    public SystemController(MelroliaRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Like capabilities, this action skips RequireUser, so the controller itself asks for no
    /// signed-in user.
    /// </summary>
    [HttpGet("health")]
    [HttpGet("/api/v1/health")]
    public async Task<IActionResult> Health(CancellationToken ct)
    {
        var result = await _repository.GetHealthAsync(ct);
        return Ok(result);
    }

    [HttpGet("capabilities")]
    [HttpGet("/api/v1/capabilities")]
    public async Task<IActionResult> Capabilities(CancellationToken ct)
    {
        var result = await _repository.GetCapabilitiesAsync(ct);
        return Ok(result);
    }

    [HttpGet("desktop-shortcut")]
    public IActionResult DownloadDesktopShortcut([FromQuery] string? url = null)
    {
        var hostUrl = string.IsNullOrWhiteSpace(url) ? $"{Request.Scheme}://{Request.Host}" : url.Trim();
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(hostUrl, UriKind.Absolute, out var parsed))
        {
            var scheme = string.IsNullOrWhiteSpace(Request.Scheme) ? "http" : Request.Scheme;
            var host = Request.Host.HasValue ? Request.Host.Value : "127.0.0.1:5078";
            hostUrl = $"{scheme}://{host}/";
        }
        else
        {
            // Only scheme, host and port are kept, plus a trailing slash; path, query and fragment
            // are dropped.
            hostUrl = parsed.GetLeftPart(UriPartial.Authority) + "/";
        }

        // Double quotes, single quotes and backticks are removed because the value is placed
        // inside a batch set "..." and a PowerShell single-quoted string.
        var safe = hostUrl.Replace("\"", "").Replace("'", "").Replace("`", "");
        // chcp 65001 sets the console to UTF-8 so the Arabic shortcut name and description in the
        // script read correctly. The script tries Edge (x86, then 64-bit) and then Chrome (64-bit,
        // then x86) and uses the first one found. With a browser found, the shortcut runs it with
        // --app=URL and takes its icon; otherwise the shortcut targets the URL itself.
        var script = string.Join("\r\n", new[]
        {
            "@echo off",
            "chcp 65001 >nul",
            "title Melrolia Mobile Web App - Desktop Shortcut Installer",
            "set \"APP_URL=" + safe + "\"",
            "powershell -NoProfile -ExecutionPolicy Bypass -Command \"$url='%APP_URL%'; $desktop=[Environment]::GetFolderPath('Desktop'); $lnkPath=Join-Path $desktop 'نظام دقيق موبايل (Web App).lnk'; $edge1=Join-Path ${env:ProgramFiles(x86)} 'Microsoft\\Edge\\Application\\msedge.exe'; $edge2=Join-Path $env:ProgramFiles 'Microsoft\\Edge\\Application\\msedge.exe'; $chrome1=Join-Path $env:ProgramFiles 'Google\\Chrome\\Application\\chrome.exe'; $chrome2=Join-Path ${env:ProgramFiles(x86)} 'Google\\Chrome\\Application\\chrome.exe'; $browser=$null; foreach($p in @($edge1,$edge2,$chrome1,$chrome2)){ if($p -and (Test-Path $p)){ $browser=$p; break } }; $ws=New-Object -ComObject WScript.Shell; $s=$ws.CreateShortcut($lnkPath); if($browser){ $s.TargetPath=$browser; $s.Arguments='--app=' + $url; $s.IconLocation=$browser + ',0'; } else { $s.TargetPath=$url; }; $s.Description='نظام دقيق المحاسبي والمخزني - تطبيق الويب والموبايل'; $s.Save(); if($browser){ Start-Process -FilePath $browser -ArgumentList ('--app=' + $url) } else { Start-Process $url }\"",
            "exit /b 0"
        });
        // Encoding.UTF8.GetBytes writes no byte-order mark, so the file begins directly with @echo
        // off.
        var bytes = System.Text.Encoding.UTF8.GetBytes(script);
        return File(bytes, "application/octet-stream", "Melrolia-Desktop-App-Shortcut.bat");
    }
}
