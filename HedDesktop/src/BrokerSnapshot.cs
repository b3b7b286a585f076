/*
 * Immutable account state: balances, the latest quote with its receive time, and any error.
 */
using RecoveredHed.Core;
namespace HedDesktop;
sealed record BrokerSnapshot(bool Connected,decimal UserId,double Balance,double Profit,double FreeMargin,double Credit,QuoteFields? Quote,DateTime? QuoteReceivedAt,string Error="",double LoginSeconds=0,double Equity=0);
