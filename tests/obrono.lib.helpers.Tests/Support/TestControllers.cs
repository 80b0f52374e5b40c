/*
 * Test controllers that ManagerApp maps, each action exercising one part of the library's base
 * controllers. EnvelopeController, on KoApiController, gives results with various statuses, reads
 * claims and the cache flag, throws under the global and the per-action exception filter, and has
 * one action behind [Authorize]. GateController, on KoApiManagerController, reads the store id
 * from session; PostSession puts a store there first, so later requests with the same client's
 * cookies can see it.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using obrono.lib.helpers.Controllers;
using obrono.lib.helpers.Extensions;
using obrono.lib.helpers.Helpers.Controllers;
using obrono.lib.helpers.Models.Response;

namespace obrono.lib.helpers.Tests.Support;

[Route("api/envelope")]
public class EnvelopeController(IConfiguration configuration, ILogService<EnvelopeController> logger)
    : KoApiController<EnvelopeController>(configuration, logger)
{
    [HttpGet("ok")]
    [HttpPost("ok")]
    public IActionResult GetOk() => Ok(new { name = "first" });

    [HttpGet("bad")]
    public IActionResult GetBad() => BadRequest("wrong input");

    [HttpGet("teapot")]
    public IActionResult GetTeapot() => StatusCode(418, "short and stout");

    [HttpGet("gone")]
    public IActionResult GetGone() => StatusCode(410);

    [HttpGet("claims")]
    public IActionResult GetClaims() => Ok(new { account = GetAccountId(), client = GetClientId(), timezone = GetTimezoneId() });

    [HttpGet("bypass")]
    public IActionResult GetBypass() => Ok(new { bypass = OverwriteCache() });

    /// <summary>
    /// Both actions throw; the different messages let tests tell whether the exception text reaches
    /// the response under the global filter and under CustomControllerExceptionFilter.
    /// </summary>
    [HttpGet("boom")]
    public IActionResult GetBoom() => throw new InvalidOperationException("secret detail");

    [HttpGet("boom-detail")]
    [TypeFilter(typeof(CustomControllerExceptionFilter))]
    public IActionResult GetBoomDetail() => throw new InvalidOperationException("shown detail");

    [Authorize]
    [HttpGet("secured")]
    public IActionResult GetSecured() => Ok(new { account = GetAccountId() });
}

[Route("api/gate")]
public class GateController(IConfiguration configuration, ILogService<GateController> logger)
    : KoApiManagerController<GateController>(configuration, logger)
{
    [HttpGet("store")]
    public IActionResult GetStore() => Ok(new { storeId = GetStoreId() });

    [AllowAnonymous]
    [HttpGet("open")]
    public IActionResult GetOpen() => Ok(new { open = true });

    /// <summary>
    /// Marks the one action meant to run before a store is in session.
    /// </summary>
    [KoWithoutStoreIdSession]
    [HttpPost("session/{storeId:long}")]
    public IActionResult PostSession(long storeId, string? domain = null)
    {
        // Without a domain, store 42 gets "store42.test".
        HttpContext.SetSessionStore(new StoreView { IdLoja = storeId, Dominio = domain ?? "store" + storeId + ".test" });
        return Ok(new { storeId });
    }
}
