/*
 * Groups the attack data and the command and support tables that an AI turn reads.
 */
using System.Collections.Immutable;
using SF2.Core.Data;
using SF2.Core.Data.Battles;

namespace SF2.Core.Battle.Rules;

public sealed record AiTurnData(AiAttackData Attack, AiCommandTables Commands, AiSupportTables Support);
