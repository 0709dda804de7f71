using Microsoft.AspNetCore.Mvc;

namespace CytaTo.Controllers;

/// <summary>
/// The task part of the product; its actions are not in these files. StatsController logs under this name.
/// </summary>
[Route("api/v1/[controller]")]
[ApiController]
public class TasksController : ControllerBase
{
}
