/*
 * Serves an authorised GET endpoint that adds up approved work hours, approved leave hours and
 * public leave hours from a stats view, per year and month, and can split the totals further by
 * person, project and department. Get turns the query string into one filtered IQueryable,
 * limiting rows by who may see them and by a year/month range, and then uses the three group-by
 * flags to pick one of eight grouping helpers. Each helper groups that same query and projects
 * each group into a StatResult. Nothing is read from the database until the helper awaits
 * ToListAsync. Dispose releases the injected context.
 */
using DataAccess;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Shared;
using System.Linq.Expressions;

namespace CytaTo.Controllers;

// GET api/v1/Stats
[Route("api/v1/[controller]")]
[ApiController]
public class StatsController : ControllerBase, IDisposable
{
        /// <summary>
        /// Context whose stats view is queried by every grouping helper; the controller disposes it
        /// in Dispose.
        /// </summary>
        private AgileDbContext _db;
        private Microsoft.Extensions.Logging.ILogger<StatsController> _logger;
        public StatsController(AgileDbContext db, Microsoft.Extensions.Logging.ILogger<StatsController> logger)
        {
            _db = db;
            _logger = logger;
        }

        [HttpGet()]
        [XAuthorize]
        public async Task<IActionResult> Get (
                long? userId = null, 
                long? projectId = null, 
                long? departmentId = null, 
                short? fromYear = null, // example - 2021 or 2022
                byte? fromMonth = null, 
                short? toYear = null, 
                byte? toMonth = null, 
                byte groupByName = 0, 
                byte groupByProject = 0, 
                byte groupByDepartment = 0
                )
        {
            // Id of the caller, read from the request's user principal; used both to match a self
            // report and to match rows where the caller is the manager.
            var currentUser = Generic.GetId(User);

            // A userId of -1 is shorthand for the caller, so userId=-1 and userId=<own id> both
            // count as a self report and may read the caller's own rows.
            bool selfReport = userId == currentUser || userId == -1;

            // The sentinel is swapped for the real id so the filter's x.IdAppUser == userId
            // comparison matches the caller's rows rather than a user -1.
            if (userId == -1)
                userId = currentUser;

            // In the filter, a row is visible if it is the caller's own row in a self report, or
            // if the caller is admin or the row's manager; in that second case a null userId means
            // all users. The month bounds only apply inside the boundary year. Example: from
            // 2021/11 to 2022/02 keeps 2021/12 (12 >= 11) and 2022/01. It drops 2022/05, because 5
            // <= 2 fails and 2022 < 2022 fails. A month bound given without a year is checked
            // against the month alone, in every year.
            bool isAdmin = User.IsInRole("admin");

            // prepare query
            var input = _db.AllStatViews.Where(x => ((selfReport && x.IdAppUser == userId)
                                                || ((isAdmin || x.IdAppUserManager == currentUser) && (userId == null || x.IdAppUser == userId)))
                                                && (departmentId == null || x.IdDepartment == departmentId)
                                                && (projectId == null || x.IdProject == projectId)
                                                && ((fromYear == null || x.Year >= fromYear)
                                                && (fromMonth == null || x.Month >= fromMonth || (fromYear != null && x.Year > fromYear))
                                                && (toYear == null || x.Year <= toYear)
                                                && (toMonth == null || x.Month <= toMonth || (toYear != null && x.Year < toYear))));

            // Only the flag value 1 selects a grouping. All zeros gives plain year/month totals.
            // Every combination not listed, including all three set or any flag set to 2, falls
            // through to grouping by all three.
            if (groupByName == 0 && groupByProject == 0 && groupByDepartment == 0)
            {
                return Ok(await GetStatSums(input));
            }
            else if (groupByName == 1 && groupByProject == 0 && groupByDepartment == 0)
            {
                return Ok(await GetStatSumsGroupByName(input));
            }
            else if (groupByName == 0 && groupByProject == 1 && groupByDepartment == 0)
            {
                return Ok(await GetStatSumsGroupByProject(input));
            }
            else if (groupByName == 0 && groupByProject == 0 && groupByDepartment == 1)
            {
                return Ok(await GetStatSumsGroupByDepartment(input));
            }
            else if (groupByName == 1 && groupByProject == 1 && groupByDepartment == 0)
            {
                return Ok(await GetStatSumsGroupByProjectAndName(input));
            }
            else if (groupByName == 1 && groupByProject == 0 && groupByDepartment == 1)
            {
                return Ok(await GetStatSumsGroupByDepartmentAndName(input));
            }
            else if (groupByName == 0 && groupByProject == 1 && groupByDepartment == 1)
            {
                return Ok(await GetStatSumsGroupByDepartmentAndProject(input));
            }
            // Reached when all three flags are 1 or when any flag holds a value other than 0 or 1.
            return Ok(await GetStatSumsGroupByAll(input));
        }

        /// <summary>
        /// Grouping key is year and month only, so all visible users, projects and departments are
        /// merged into one row per month. Year and Month come from First(), which equals the key
        /// for every row of the group.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSums(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            // Runs the grouped query and returns the list; an empty filter result gives an empty
            // list.
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per user per month. FullName is read from the group's first row, so it reflects
        /// a single name per user even if rows differ.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByName(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdAppUser }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        FullName = z.First().FullName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per project per month. ProjectName comes from the first row of each IdProject
        /// group.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByProject(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdProject }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        ProjectName = z.First().ProjectName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per department per month. DepartmentName comes from the first row of each
        /// IdDepartment group.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByDepartment(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdDepartment }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        DepartmentName = z.First().DepartmentName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per project and user per month. A user who worked on two projects in a month
        /// yields two rows.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByProjectAndName(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdProject, x.IdAppUser }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        ProjectName = z.First().ProjectName,
                        FullName = z.First().FullName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per department and user per month. The user's hours appear under each department
        /// the view links them to in that month.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByDepartmentAndName(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdDepartment, x.IdAppUser }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        DepartmentName = z.First().DepartmentName,
                        FullName = z.First().FullName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// One row per department and project pair per month, with all users merged. FullName is
        /// left unset.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByDepartmentAndProject(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdDepartment, x.IdProject }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        DepartmentName = z.First().DepartmentName,
                        ProjectName = z.First().ProjectName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            return await select.ToListAsync();
        }
        /// <summary>
        /// The finest split, by department, project and user. Each StatResult carries all three
        /// names, taken from the group's first row.
        /// </summary>
        [NonAction]
        private async Task<List<StatResult>> GetStatSumsGroupByAll(IQueryable<AllStatView> input)
        {
            var select =
                    input.GroupBy(x => new { x.Year, x.Month, x.IdDepartment, x.IdProject, x.IdAppUser }).
                    Select(z => new StatResult
                    {
                        Year = z.First().Year,
                        Month = z.First().Month,
                        DepartmentName = z.First().DepartmentName,
                        ProjectName = z.First().ProjectName,
                        FullName = z.First().FullName,
                        ApprovedWorkHours = z.Sum(t => t.ApprovedWorkHours),
                        ApprovedLeaveHours = z.Sum(t => t.ApprovedLeaveHours),
                        PublicLeaveHours = z.Sum(t => t.PublicLeaveHours)
                    });
            // As in the other helpers, the sums are computed by the database when the query is
            // materialised here.
            return await select.ToListAsync();
        }


        /// <summary>
        /// Disposes the shared context, so no helper may use _db after this runs.
        /// </summary>
        [NonAction]
        public void Dispose()
        {
            _db.Dispose();
        }

}
