using System;

namespace WebService.Utilities
{
	/// <summary>
	/// classe per le gestioni dei timer software
	/// </summary>
	class CTimerSw
	{
		//Variabile che il numero di millisecondi in due giorni
		const long TWO_DAYS = 2 * 24 * 60 * 60 * 1000;

		///stato del timer
		public enum T_TMR_STAT { TS_STOP=0, TS_RUN, TS_TO };

		///struttura completa del timer
		public struct T_TIMER
		{
			public T_TMR_STAT	stat;			///< stato del timer
			public Int64		nMSecTout;		///< valore allo scadere del timer
		};

		//Struttura del timer
		private T_TIMER timer;

		/// <summary>
		/// Costruttore
		/// </summary>
		public CTimerSw()
		{
			Stop();
		}

		/// <summary>
		/// Avvio del timer
		/// </summary>
		/// <param name="nMSec">Tempo in millisecondi per avviare il timer</param>
		public bool Start(Int64 nMSec)
		{
			timer.stat		= T_TMR_STAT.TS_RUN;
			// TickCount is an int; it is widened to Int64 before adding, so the sum cannot
			// overflow. Example: 1000 + 500 gives a deadline of 1500.
			timer.nMSecTout	= Environment.TickCount + nMSec;

			return true;
		}

		/// <summary>
		/// Stop del timer
		/// </summary>
		public bool Stop()
		{
			timer.stat		= T_TMR_STAT.TS_STOP;
			timer.nMSecTout	= 0;

			return true;
		}

		/// <summary>
		/// Check timeout del timer
		/// </summary>
		public bool TstTimeOut()
		{
			// A stopped timer has deadline 0, so once TickCount is positive this reports a timeout
			// and switches the state from TS_STOP to TS_TO.
			if (Environment.TickCount > timer.nMSecTout)
			{
				timer.stat = T_TMR_STAT.TS_TO;
				return true;
			}
			else if((timer.nMSecTout - Environment.TickCount) > TWO_DAYS)
			{
				timer.stat = T_TMR_STAT.TS_TO;
                return true;
			}
			else
				return false;
		}

		/// <summary>
		/// Stato del timer impostato come Attivo?
		/// </summary>
		public bool IsRunning()
		{
			return timer.stat == T_TMR_STAT.TS_RUN;
		}

		/// <summary>
		/// Stato del timer impostato come FERMO?
		/// </summary>
		public bool IsStopped()
		{
			return timer.stat == T_TMR_STAT.TS_STOP;
		}
	}
}
