/*
 * A DbContext with no entities, so the health probe's DbContext form has a database to ask.
 */
using Microsoft.EntityFrameworkCore;

namespace RenraTia.Example;

public class ExampleDbContext(DbContextOptions<ExampleDbContext> options) : DbContext(options)
{
}
