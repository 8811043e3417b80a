/*
 * Plain value structs with no behavior: a point, plus the request and response records of a
 * payment exchange.
 */
namespace Jalmevik.Forest.Maxpos {
	public struct POINTAPI{
		public int x;
		public int y;
	}
	/// <summary>
	/// Every field is a string, amount included, so numbers travel as text. A default instance
	/// leaves every field null.
	/// </summary>
	public struct str_mispos_in{
		public string posid				;
		public string operid            ;
		public string trans             ;
		public string amount            ;
		public string old_date          ;
		public string old_reference     ;
		public string old_trace         ;
		public string old_batch         ;
		public string old_auth          ; 
		public string old_terno         ;
		public string szFenqiNum        ;
		public string szServiceNum      ;
		public string szGoodsNo  	    ;
		public string trk2              ;
		public string trk3       		 ;
		public string lrc  				 ;
		public string szOrderTrace       ;
		public string szRsv              ;

	}
	/// <summary>
	/// Response counterpart to str_mispos_in. It repeats amount, lrc and old_terno, also as
	/// strings.
	/// </summary>
	public struct str_mispos_out{
		public string resp_code  		;
		public string bank_code  		;
		public string card_no    		;
		public string expr       		;
		public string amount     		;
		public string trace      		;
		public string refer      		;
		public string auth       		;
		public string batch      		;
		public string date       		;
		public string userno     		;
		public string terno      		;
		public string old_terno   		;
		public string resp_chin  		;
		public string lrc  				;
	}
}
