/*
 * Reads and edits a department's planning of orders onto production lines by day.
 * GetActieveKoppelingen loads each active order's per-day planning rows and merges runs of
 * adjacent days that share a line and time slot into one date-range row; single days are listed
 * separately. Insert expands each input range into one planning entity per day, skipping days that
 * are already planned or blocked, and commits them through a unit of work. Delete removes rows by
 * line, order and date range, and Update deletes and then reinserts. Input rows are string arrays
 * read by position: 0 department, 1 line name, 2 order number, 4 from date, 5 to date, 6
 * start-quarter key, 7 end-quarter key.
 */
using NLog;

using JalvotraApiDb;
using JalvotraApiDb.CollectionClasses;
using JalvotraApiDb.EntityClasses;
using JalvotraApiDb.HelperClasses;
using JalvotraApiDb.Linq;

using ZenviVik.Helpers;
using ZenviVik.Models;

using SD.LLBLGen.Pro.LinqSupportClasses;
using SD.LLBLGen.Pro.ORMSupportClasses;

using System;

using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ZenviVik.BusinessLogic
{
	internal class LangeDuurOrderPlanningManager
	{
		public static async Task<IEnumerable<IEnumerable<object>>> GetOrders(GetLangeDuurOrderPlanningInputModel model)
		{
			var metaData = new LinqMetaData();
			var afd = new AfdSubParam(model.Afdeling);

			await LijnenManager.EnsureLijnen(afd.AfdelingsId).ConfigureAwait(false);

			// Returns orders that are active in the department, either as their home department or
			// through OrderWerkafdelingen. Only planning rows on this department's lines whose
			// status is missing or not a stoppage are prefetched with them.
			var orders = await metaData.Order
				.WithPath(EdgeSpecifierFunc(afd.AfdelingsId))
				.Where(Predicate(afd.AfdelingsId))
				.OrderBy(x => x.Ordernummer)
				.ExecuteAsync<OrderCollection>().ConfigureAwait(false);

			// The projection is lazy. Each order becomes four values: trimmed order number,
			// description, start date and end date.
			return orders.Select(Rows);
		}



		public static async Task<IEnumerable<IEnumerable<object>>> GetActieveKoppelingen(GetLangeDuurOrderPlanningInputModel model)
		{
			var metaData = new LinqMetaData();
			var afd = new AfdSubParam(model.Afdeling);

			await LijnenManager.EnsureLijnen(afd.AfdelingsId).ConfigureAwait(false);

			var orders = await metaData.Order
				.WithPath(EdgeSpecifierFunc(afd.AfdelingsId))
				.Where(Predicate(afd.AfdelingsId))
				.OrderBy(x => x.Ordernummer)
				.ExecuteAsync<OrderCollection>().ConfigureAwait(false);


			var consecutiveLijnen = new List<List<OrderlijnplanningEntity>>();
			var singleDayLijnen = new List<OrderlijnplanningEntity>();
			foreach (var order in orders)
			{
				// Rows are sorted by date and then by start quarter because
				// GetConsecutiveOrderlijnen only compares each row with the one before it. Rows
				// dated after the order's end date are left out.
				var orderlijnen = await metaData.Orderlijnplanning
					.WithPath(GetOrderlijnplanningPrefetchPath())
					.Where(Predicate(afd, order.OrderId, order.EindDatum))
					.OrderBy(x => x.Datum)
					.ThenBy(x => x.StarttijdId)
					.ExecuteAsync<OrderlijnplanningCollection>().ConfigureAwait(false);
				if (orderlijnen.Count == 0)
					continue;

				SeparateConsecutiveAndSingleOrderlijnen(orderlijnen, out var consecutives, out var singledays);

				if (consecutives.Any())
					consecutiveLijnen.AddRange(consecutives);
				if (singledays.Any())
					singleDayLijnen.AddRange(singledays);
			}

			var result = new List<object[]>();
			// Ids run from 1 across both loops, with consecutive ranges numbered first and single
			// days after them.
			var resultId = 1;
			foreach (var consecutiveLijn in consecutiveLijnen)
			{
				// Single cannot miss, because each planning row was queried with the OrderId of an
				// order in this same collection.
				var currentOrder = orders.Single(i => i.OrderId == consecutiveLijn[0].OrderId);

				// Output layout: id, line id, order number, description, first date, last date,
				// start time of the first day, end time of the last day. Insert and Update rely on
				// positions 1, 2, 4 and 5.
				var itemsArr = new object[]
				{
					resultId.ToString(),
					consecutiveLijn[0].LijnId,
					currentOrder.Ordernummer,
					currentOrder.OmschrijvingExact,
					consecutiveLijn[0].Datum,
					consecutiveLijn[consecutiveLijn.Count - 1].Datum,
					consecutiveLijn[0].KwartierStart.Begintijdstip,
					consecutiveLijn[consecutiveLijn.Count - 1].KwartierEind.Eindtijdstip,
				};

				result.Add(itemsArr);
				resultId++;
			}

			foreach (var singleDayLijn in singleDayLijnen)
			{
				var currentOrder = orders.Single(i => i.OrderId == singleDayLijn.OrderId);
				// A single day uses its own date as both first and last date, so it has the same
				// shape as a range row.
				var itemsArr     =
					new object[]
					{
						resultId.ToString(),    singleDayLijn.LijnId, currentOrder.Ordernummer,
						currentOrder.OmschrijvingExact, singleDayLijn.Datum, singleDayLijn.Datum,
						singleDayLijn.KwartierStart.Begintijdstip,
						singleDayLijn.KwartierEind.Eindtijdstip
					};
				result.Add(itemsArr);
				resultId++;
			}

			// The sort on line id is stable, so within each line the range rows still come before
			// the single-day rows.
			return result.OrderBy(x => x[1]);
		}



		public static async Task Insert(IEnumerable<string[]> table, string identityName)
		{
			var metaData = new LinqMetaData();
			var rows     = new List<string[]>();
			foreach (var row in table)
			{
				// A row is skipped if any required field is empty, or if the start or end key is
				// "0".
				if (!(!string.IsNullOrEmpty(row[0]) && !string.IsNullOrEmpty(row[1]) && !string.IsNullOrEmpty(row[2]) && 
				      !string.IsNullOrEmpty(row[4])    && !string.IsNullOrEmpty(row[5])    && 
				      !string.IsNullOrEmpty(row[6])    && !string.IsNullOrEmpty(row[7]) &&
					  !(row[6] == "0" || row[7] == "0")))
					continue;

				var start = Kwartieren.BeginTijdstippen[row[6]];
				var eind = Kwartieren.EindTijdstippen[row[7]];

				// A start quarter that comes after the end quarter makes the slot invalid, so the
				// row is dropped.
				if (start > eind)
					continue;

                // A row identical to one already handled in this call, including index 3, is
                // skipped. The rows list exists only for this check.
                if(rows.Any(x => x.SequenceEqual(row)))
                    continue;

                rows.Add(row);

				var items = new List<string[]>();
				// Both ends are included, so from 1 to 3 March gives three days. Each item is laid
				// out as department, order number, short date string, start key, end key and line
				// name, which is the layout CreateDtos reads.
				var days  = DatesBetween(DateTime.Parse(row[4]), DateTime.Parse(row[5]));
				foreach (var day in days)
				{
					items.Add(new[]
					          {
						          row[0], row[2], day.ToShortDateString(), row[6], row[7], row[1]
					          });
				}
				var afd = new AfdSubParam(row[0]);
				var lijnen =
					await metaData.Lijn.Where(x => x.AfdelingsId == afd.AfdelingsId)
						.OrderBy(x => x.LijnPositie)
						.ToArrayAsync().ConfigureAwait(false);


				// Single throws if the line name does not occur exactly once among the
				// department's lines.
				var lijnId = lijnen.Single(x => x.Lijnnaam == row[1]).LijnId;

				// Every item carries the same order number (row[2]), so this fetches the order or
				// orders with that number.
				var orders = await metaData.Order
					.Where(x => items.Select(y => y[1]).Contains(x.Ordernummer))
					.ToArrayAsync().ConfigureAwait(false);

				// Takes the lowest-id status that is not a stoppage. If none exists, the saved
				// rows get a null status id.
				var statusActive = await metaData.Lijnstatus
					.OrderBy(x => x.LijnstatusId)
					.FirstOrDefaultAsync(x => !x.IsStilstand).ConfigureAwait(false);

				var parameters = new GetLangeDuurOrderPlanningInputModel
				                 {
					                 Afdeling = row[0]
				                 };

				// Active ranges are read again for every row. Each earlier row has already been
				// committed, so ranges saved earlier in this call are counted.
				var actieveKoppelingen =
					await GetActieveKoppelingen(parameters).ConfigureAwait(false);

				// Only an exact match on line, order number, first date and last date counts.
				// Overlapping ranges and different time slots do not match.
				var alreadyExists =
					actieveKoppelingen.Select(x => x.ToArray()).Any(orderlijn => (int)orderlijn[1] == lijnId && (string)orderlijn[2] == row[2] &&
					                                                             (DateTime)orderlijn[4] == DateTime.Parse(row[4]) &&
					                                                             (DateTime)orderlijn[5] == DateTime.Parse(row[5]));

				if (alreadyExists)
					continue;

				var geblokkeerdeDatums =
					await metaData.GeblokkeerdeDatumAfdeling.Where(x => x.AfdelingsId == afd.AfdelingsId)
						.Select(x => x.Datum)
						.ToArrayAsync().ConfigureAwait(false);

				foreach (var dt in geblokkeerdeDatums)
				{
					// Iterating a copy lets matching items be removed from the original. Both
					// sides are formatted with ToShortDateString, so they use the same culture
					// format.
					foreach (var r in items.ToList())
					{
						if (r[2].Equals(dt.ToShortDateString()))
						{
							items.Remove(r);
						}
					}
				}

				// If every day is blocked the list is empty, and the commit saves nothing.
				var dtos = CreateDtos(items.ToArray(), orders, lijnen);

				await SaveToDatabase(dtos, statusActive, identityName).ConfigureAwait(false);

			}
		}


		public static async Task Delete(IEnumerable<string[]> table)
		{
			var metaData = new LinqMetaData();
			foreach (var row in table)
			{
				// The time fields are not needed here. Every planning row for the line and order
				// within the date range is removed, whatever its slot.
				if (!(!string.IsNullOrEmpty(row[0]) && !string.IsNullOrEmpty(row[1]) && !string.IsNullOrEmpty(row[2]) && 
				      !string.IsNullOrEmpty(row[4]) && !string.IsNullOrEmpty(row[5])))
					continue;

				var afd = new AfdSubParam(row[0]);
					
					var lijnen =
						await metaData.Lijn.Where(x => x.AfdelingsId == afd.AfdelingsId)
							.OrderBy(x => x.LijnPositie)
							.ToArrayAsync().ConfigureAwait(false);
					var lijnId = lijnen.Single(x => x.Lijnnaam == row[1]).LijnId;

					var orders = await metaData.Order
						.WithPath(EdgeSpecifierFunc(afd.AfdelingsId))
						.Where(Predicate(afd.AfdelingsId))
						.OrderBy(x => x.Ordernummer)
						.ExecuteAsync<OrderCollection>().ConfigureAwait(false);
					// Single throws unless exactly one active order in the department has this
					// exact order number.
					var orderId = orders.Single(x => x.Ordernummer == row[2]).OrderId;

					await DeleteByPredicate(lijnId, orderId, DateTime.Parse(row[4]), DateTime.Parse(row[5])).ConfigureAwait(false);
			}
		}


		public static async Task Update(IList<string[]> table, string identityName)
		{
			var metaData = new LinqMetaData();
			foreach (var row in table)
			{
				if (!(!string.IsNullOrEmpty(row[0]) && !string.IsNullOrEmpty(row[1]) && !string.IsNullOrEmpty(row[2]) && 
				      !string.IsNullOrEmpty(row[4]) && !string.IsNullOrEmpty(row[5]) && 
				      !string.IsNullOrEmpty(row[6]) && !string.IsNullOrEmpty(row[7]) &&
				      !(row[6] == "0" || row[7] == "0")))
					continue;

				var afd = new AfdSubParam(row[0]);
					
					var lijnen =
						await metaData.Lijn.Where(x => x.AfdelingsId == afd.AfdelingsId)
							.OrderBy(x => x.LijnPositie)
							.ToArrayAsync().ConfigureAwait(false);
					var lijnId           = lijnen.Single(x => x.Lijnnaam == row[1]).LijnId;
					var parameters       = new GetLangeDuurOrderPlanningInputModel {Afdeling = row[0]};
					var actieveKoppelingen =
						await GetActieveKoppelingen(parameters).ConfigureAwait(false);

					var alreadyExists =
						actieveKoppelingen.Select(x => x.ToArray()).Any(orderlijn => (int)orderlijn[1] == lijnId && (string)orderlijn[2] == row[2] &&
						                                                             (DateTime)orderlijn[4] == DateTime.Parse(row[4]) &&
						                                                             (DateTime)orderlijn[5] == DateTime.Parse(row[5]));

					//het element bestaat niet;
					//we mogen enkel updaten
					if(!alreadyExists || Kwartieren.BeginTijdstippen[row[6]] > Kwartieren.EindTijdstippen[row[7]])
						continue;

					// Delete has to run first. Otherwise Insert would find the same range in the
					// active list and skip it, and the new time slot would never be saved.
					var entriesToDelete = new List<string[]> {row};
					var entriesToInsert = new List<string[]> {row};

					await Delete(entriesToDelete);
					await Insert(entriesToInsert, identityName);
			}
		}
		
			
		internal static IEnumerable<object> Rows(OrderEntity entity)
		{
			yield return entity.Ordernummer.Trim();
			yield return entity.OmschrijvingExact;
			yield return entity.StartDatum;
			yield return entity.EindDatum;
		}


		private static Func<IPathEdgeRootParser<OrderEntity>,
			IPathEdgeRootParser<OrderEntity>> EdgeSpecifierFunc(int afdelingsId)
		{
			// FilterOn narrows only the prefetched planning rows, not the orders themselves. Each
			// prefetched row also brings its line.
			return o => o.Prefetch(x => x.Orderlijnplanningen)
				.FilterOn(x => x.Lijn!.AfdelingsId == afdelingsId               &&
				               ( x.Lijnstatus == null || !x.Lijnstatus.IsStilstand ) )
				.SubPath(olp => olp.Prefetch(x => x.Lijn));
		}


		private static Expression<Func<OrderEntity, bool>> Predicate(int afdelingsId)
		{
			// The status must equal "Actief" exactly.
			return x => x.Status == "Actief" &&
			            (x.AfdelingsId == afdelingsId || x.OrderWerkafdelingen.Any(y => y.AfdelingsId == afdelingsId));
		}


		internal static IEnumerable<DateTime> DatesBetween(DateTime from, DateTime thru)
		{
			// Only date parts are compared. If from is later than thru, nothing is returned.
			for (var cursor = from.Date; cursor.Date <= thru.Date; cursor = cursor.AddDays(1))
				yield return cursor;
		}


		internal static void SeparateConsecutiveAndSingleOrderlijnen(
			OrderlijnplanningCollection orderlijnen, 
			out List<List<OrderlijnplanningEntity>> consecutives, 
			out List<OrderlijnplanningEntity> singles)
		{
			consecutives = new List<List<OrderlijnplanningEntity>>();
			singles      = new List<OrderlijnplanningEntity>();

			// Rows are grouped per line so a run never spans two lines. GroupBy keeps the incoming
			// date order within each group.
			var lijnen = orderlijnen.GroupBy(x => x.LijnId);

			foreach (var lijn in lijnen)
			{
				var consecutive = GetConsecutiveOrderlijnen(lijn);
					foreach(var l in consecutive)
					{
						if(l.Count == 1)
						{
							singles.Add(l[0]);
						}
						else if(l.Count > 1)
						{
							// Runs with more than one day are kept as lists sorted by date. Lists
							// with one item go to singles instead.
							consecutives.Add(l.OrderBy(x => x.Datum).ToList());
						}
					}

			}
		}


		internal static List<List<OrderlijnplanningEntity>> GetConsecutiveOrderlijnen(
			IEnumerable<OrderlijnplanningEntity> orderlijnen)
		{
			var result = new List<List<OrderlijnplanningEntity>>();
			
			if (!orderlijnen.Any())
				return result;

			result.Add(new List<OrderlijnplanningEntity> { orderlijnen.First() });

			foreach (var item in orderlijnen.Skip(1))
			{
				var last = result.Last();
				// A row extends the current run only when it falls exactly one day after the run's
				// last row and has the same start and end quarter. For example, 1, 2, 3 and 5
				// March with equal slots give the runs [1–3] and [5].
				var datesAreConsecutive = item.Datum == last.Last().Datum?.AddDays(1);
				var canAdd = datesAreConsecutive &&
				             item.StarttijdId == last.Last().StarttijdId    &&
				             item.EindtijdId  == last.Last().EindtijdId;
				if(canAdd)
					last.Add(item);
				else
				{
					result.Add(new List<OrderlijnplanningEntity> { item });
				}
			}
			
			return result;
		}


		internal static Func<IPathEdgeRootParser<OrderlijnplanningEntity>,
							IPathEdgeRootParser<OrderlijnplanningEntity>> GetOrderlijnplanningPrefetchPath()
		{
			return olp => olp.Prefetch(x => x.Order)
							.Prefetch(x => x.Lijnstatus)
							.SubPath(ls => ls.Prefetch(x => x.Personeelsactiviteit))
							.Prefetch(x => x.KwartierStart)
							.Prefetch(x => x.KwartierEind);
		}


		private class OrderlijnplanningDto
		{
			public OrderEntity Order;
			public DateTime    Datum;
			public LijnEntity  Lijn;
			public int         StarttijdId;
			public int         EindtijdId;
		}


		internal static Expression<Func<OrderlijnplanningEntity, bool>> Predicate(AfdSubParam afdeling, int orderId, DateTime? eindDatum)
		{
			// Limits rows to the department's lines and to one order, dated no later than the
			// given end date.
			return x =>x.Lijn!.AfdelingsId == afdeling.AfdelingsId  &&
					x.OrderId       == orderId                &&
					x.Datum         <= eindDatum;
		}

		private static List<OrderlijnplanningDto> CreateDtos(string[][] checkedTable, OrderEntity[] orders,
			LijnEntity[] lijnen)
		{
			var dtos = new List<OrderlijnplanningDto>();
			foreach (var row in checkedTable)
			{
				var order    = orders.FirstOrDefault(x => x.Ordernummer == row[1]);
				// A date string that cannot be parsed is replaced by SqlDateTime.MinValue instead
				// of throwing.
				var date     = DateTime.TryParse(row[2], out var dt) ? dt : SqlDateTime.MinValue.Value;
				// The line and the order are both matched by name or number in the arrays the
				// caller has already loaded.
				var lijn     = lijnen.FirstOrDefault(x => x.Lijnnaam == row[5]);
				var start    = Kwartieren.BeginTijdstippen[row[3]];
				var einde    = Kwartieren.EindTijdstippen[row[4]];
				dtos.Add(new OrderlijnplanningDto
				         {
					         Order       = order,
					         Datum       = date,
					         Lijn        = lijn,
					         StarttijdId = start,
					         EindtijdId  = einde
				         });
			}

			return dtos;
		}


		private static async Task SaveToDatabase(IEnumerable<OrderlijnplanningDto> dtos, LijnstatusEntity statusActive, string identityName)
		{
			// All days built from one input row are queued in one unit of work and committed
			// together in a single ReadCommitted transaction.
			var uow = new UnitOfWork();
			foreach (var dto in dtos)
			{
				uow.AddForSave(new OrderlijnplanningEntity
				               {
					               OrderId         = dto.Order.OrderId,
					               Datum           = dto.Datum,
					               LijnId          = dto.Lijn.LijnId,
					               StarttijdId     = dto.StarttijdId,
					               EindtijdId      = dto.EindtijdId,
					               LijnstatusId    = statusActive?.LijnstatusId,
					               DatumBijgewerkt = DateTime.UtcNow,
								   BijgewerktDoorGebruiker = identityName
				               });
			}

			await uow.CommitAsync(new Transaction(IsolationLevel.ReadCommitted, "uow"), true).ConfigureAwait(false);
		}


		internal static Task DeleteByPredicate(int lijnId, int orderId, DateTime datumVan, DateTime datumTot)
		{
			// Deletes straight in the database with no entities loaded. Both date bounds are
			// inclusive.
			return new OrderlijnplanningCollection().DeleteMultiAsync(
				(OrderlijnplanningFields.LijnId == lijnId)   &
				(OrderlijnplanningFields.OrderId == orderId) &
				(OrderlijnplanningFields.Datum >= datumVan)  &
				(OrderlijnplanningFields.Datum <= datumTot));
		}
	}
}
