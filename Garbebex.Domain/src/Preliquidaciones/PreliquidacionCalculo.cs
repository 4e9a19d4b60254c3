/*
 * Pairs a Preliquidacion snapshot with the identifier and type of an event.
 */
using Garbebex.Domain.Entities;

namespace Garbebex.Domain.Preliquidaciones;
public sealed record PreliquidacionCalculo(Preliquidacion Snapshot, Guid EventId, string EventType);
