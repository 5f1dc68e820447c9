/*
 * Computes per-tree quantities from a StemClass and adds two helpers. The tree quantities are
 * component biomasses from fitted regression equations, diameters along the stem from its logs,
 * top-cone dry mass, crown-related heights and the height of a top-log measuring point. The
 * helpers convert coordinates to the RT90 grid and recursively split a stem grid into areas with
 * balanced stem counts. Biomass methods read DBH in mm and Height in cm, rescale them to cm and m,
 * and apply Math.Exp to a linear predictor. They return 0 when DBH, or for most also Height, is
 * not positive. The class has no fields, so methods share only their arguments; the KiljHeight
 * methods call DXB and DPWL, Convert_RT90 calls Atanh, and GetSIAreas calls itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;


namespace BioMassFunctions {
	/// <summary>
	/// Stateless: each method reads what it needs from its arguments and returns a value, except
	/// Convert_RT90, which also writes through its ref parameters.
	/// </summary>
	public class ForestFunctions {

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Scots pine
		//'Source: Marklund
		//'Log(Wb)=7.5939*(D/(D+13))+0.0151*H+0.8799*Ln(H)-2.6768
		//'Rsquare=0.9809
		//'-------------------------------------------------------------------
		public double MarklundT2(StemClass stem) {
		    // WoodBiomass starts at 0, but every path returns directly, so the initial value is
		    // never what the caller sees.
		    double WoodBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; //cm

			// The single & evaluates both comparisons, which has no side effect here; a zero or
			// negative DBH or Height returns 0 and keeps Math.Log(Height) and the D/(D+13) ratio
			// away from non-positive values.
			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Example: DBH 200 mm and Height 1800 cm become 20 cm and 18 m; 7.5939·20/33 =
				// 4.602, 0.0151·18 = 0.272, 0.8799·ln 18 = 2.543, minus 2.6768 gives 4.741, and
				// exp gives about 114.5.
				WoodBiomass = Math.Exp(7.5939 * (DBH / (DBH + 13)) + 0.0151 * Height + 0.8799 * Math.Log(Height) - 2.6768);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Lodgepole pine
		//'Source: Marklund
		//'Log(Wb)=13.3955*(D/(D+10))-1.1955*Ln(H)-2.5413 
		//'-------------------------------------------------------------------
		public double MarklundT14(StemClass stem) {
			double WoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm, formula requires cm
				Height = Height / 100; // metres

				// D/(D+10) rises toward 1 as DBH grows, so the DBH term never exceeds 13.3955,
				// while −1.1955·ln H makes the result proportional to H^−1.1955 for a fixed DBH.
				WoodBiomass = Math.Exp(13.3955 * (DBH / (DBH + 10)) - 1.1955 * Math.Log(Height) - 2.5413);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Birch
		//'Source: Marklund
		//'Log(Wb)=12.1095*(D/(D+7))+0.0413*H-1.565*Ln(H)-3.4781 
		//'-------------------------------------------------------------------
		public double MarklundT18(StemClass stem) {
			double WoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm, formula requires cm
				Height = Height / 100; // metres

				// The height effect is not monotonic: 0.0413·H − 1.565·ln H falls until H =
				// 1.565/0.0413 ≈ 37.9 m and rises beyond it.
				WoodBiomass = Math.Exp(12.1095 * (DBH / (DBH + 7)) + 0.0413 * Height - 1.565 * Math.Log(Height) - 3.4781);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Norway spruce
		//'Source: Marklund
		//'Log(Wb) = 7.127*(D/(D+10))-0.0465*H+1.106*Ln(H)-5.8926
		//'-------------------------------------------------------------------
		public double MarklundT22(StemClass stem) {
			double WoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; //metres

				// Here the height terms give the opposite shape: −0.0465·H + 1.106·ln H rises
				// until H = 1.106/0.0465 ≈ 23.8 m and falls beyond it.
				WoodBiomass = Math.Exp(7.127 * (DBH / (DBH + 10)) - 0.0465 * Height + 1.106 * Math.Log(Height) - 5.8926);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Contorta
		//'Source: Marklund
		//'Log(Wb)= 11.0481*(D/(D+15))-3.9657 
		//'-------------------------------------------------------------------
		public double MarklundT28(StemClass stem) {
		    double WoodBiomass = 0;
			double DBH = stem.DBH; // DBH, mm

			// Only DBH is checked because only DBH enters this formula, so a stem without a Height
			// still gets a value.
			if(DBH > 0) {
				DBH = DBH / 10; // cm

				// Example: DBH 200 mm → 20 cm, 20/35 = 0.5714, times 11.0481 = 6.313, minus 3.9657
				// = 2.348, exp ≈ 10.46.
				WoodBiomass = Math.Exp(11.0481 * (DBH / (DBH + 15)) - 3.9657);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Wood Biomass function, Broad-leaved species
		//'Source: Marklund
		//'Log(Wb)= 13.2902*(D/(D+9))-6.3413 
		//'-------------------------------------------------------------------
		public double MarklundT31(StemClass stem) {
		    double WoodBiomass = 0;
			double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				// Because D/(D+9) stays below 1, the result approaches but never exceeds
				// exp(13.2902 − 6.3413) ≈ 1042, however large DBH is.
				WoodBiomass = Math.Exp(13.2902 * (DBH / (DBH + 9)) - 6.3413);
				return WoodBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Bark biomass function, Scots pine
		//'Source: Marklund
		//'Log(Br)=11.4337*(D/(D+10))-1.4815*Log(H)+0.9825*Ln(Hcb)-0.0235*NKO-0.9137
		//'-------------------------------------------------------------------
		public double MarklundT15(StemClass stem, double NKO) {
			double BarkBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; //cm
			// CBH is Height minus HCR in cm, taken before rescaling and not covered by the
			// positivity check. HCR equal to Height makes Math.Log(CBH) −Infinity and the result
			// 0; HCR above Height makes it NaN.
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; //metres
				Height = Height / 100; //metres

				// NKO enters the exponent linearly, so each unit of NKO multiplies the result by
				// exp(−0.0235) ≈ 0.977.
				BarkBiomass = Math.Exp(11.4337 * (DBH / (DBH + 10)) - 1.4815 * Math.Log(Height) + 0.9825 * Math.Log(CBH) - 0.0235 * NKO - 0.9137);
				return BarkBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Bark biomass function, Lodgepole pine
		//'Source: Marklund
		//'Log(Br)=9.8471*(D/(D+7))+0.026*H-1.6717*Ln(H)+1.0419*Ln(Hcb)-0.0123*NKO-2.6024
		//'-------------------------------------------------------------------
		public double MarklundT19(StemClass stem, double NKO) {
			double BarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm
			// Same CBH derivation as in MarklundT15, with the same dependence on HCR staying below
			// Height.
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				// The CBH term equals CBH^1.0419, so the result grows slightly faster than
				// proportionally with CBH; each NKO unit multiplies it by exp(−0.0123) ≈ 0.988.
				BarkBiomass = Math.Exp(9.8471 * (DBH / (DBH + 7)) + 0.026 * Height - 1.6717 * Math.Log(Height) + 1.0419 * Math.Log(CBH) - 0.0123 * NKO - 2.6024);
				return BarkBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Bark biomass function, Birch
		//'Source: Marklund
		//'Log(Br)=7.1889 *(D/(D+10))-0.085 *H+1.3027 *Ln(H)-0.0702 *NKO-1.0568 *HOH-0.9305
		//'-------------------------------------------------------------------
		public double MarklundT23(StemClass stem, double NKO, double HOH) {
			// NKO and HOH are taken as given by the caller, with no range check.
			double BarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Exp of a sum is a product of factors: each unit of HOH multiplies the result by
				// exp(−1.0568) ≈ 0.348 and each unit of NKO by exp(−0.0702) ≈ 0.932.
				BarkBiomass = Math.Exp(7.1889 * (DBH / (DBH + 10)) - 0.085 * Height + 1.3027 * Math.Log(Height) - 0.0702 * NKO - 1.0568 * HOH - 0.9305);
				return BarkBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Bark biomass function, Norway Spruce
		//'Source: Marklund
		//'Log(Br)=9.5137*(D/(D+15))+0.3105*Ln(T)-0.0326*NKO-2.1762
		//'-------------------------------------------------------------------
		public double MarklundT29(StemClass stem, double NKO, double t) {
			// t goes to Math.Log unchecked: t of 0 drives the result to 0 and a negative t gives
			// NaN.
			double BarkBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// exp(0.3105·ln t) equals t^0.3105, so doubling t multiplies the result by about
				// 1.24.
				BarkBiomass = Math.Exp(9.5137 * (DBH / (DBH + 15)) + 0.3105 * Math.Log(t) - 0.0326 * NKO - 2.1762);
				return BarkBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Bark biomass function, Broad-leaved species
		//'Source: Marklund
		//'Log(Br)=13.6524*(D/(D+9))-0.0467*IPine-0.0448*ISpruce-0.0306*NKO-3.5882 
		//'-------------------------------------------------------------------
		public double MarklundT32(StemClass stem, double NKO) {
			double BarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			double IPine = 0;
			double ISpruce = 0;

			// Site index goes to exactly one of IPine and ISpruce according to SIPine; the other
			// stays 0, so only one coefficient applies: −0.0467 for pine, −0.0448 otherwise.
			if(stem.SIPine)
				IPine = stem.SiteIndex;
			else ISpruce = stem.SiteIndex;

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Example: DBH 20 cm gives 13.6524·20/29 = 9.416; with SiteIndex 24 on pine and
				// NKO 0, 9.416 − 1.121 − 3.5882 = 4.707 and exp ≈ 110.7.
				BarkBiomass = Math.Exp(13.6524 * (DBH / (DBH + 9)) - 0.0467 * IPine - 0.0448 * ISpruce - 0.0306 * NKO - 3.5882);
				return BarkBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Scots pine
		//'Source: Marklund
		//'Log(Kr)= 7.469*(D/(D+14))+0.0289*H+0.6828*Ln(H)-2.1702 
		//'-------------------------------------------------------------------
		public double MarklundG2(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Both height terms are positive, so branch mass grows with Height at fixed DBH.
				// Example DBH 200 mm, Height 1800 cm: 7.469·20/34 = 4.394, plus 0.520 and 1.974,
				// minus 2.1702, gives 4.717 and exp ≈ 111.8.
				BranchBiomass = Math.Exp(7.469 * (DBH / (DBH + 14)) + 0.0289 * Height + 0.6828 * Math.Log(Height) - 2.1702);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Lodgepole pine
		//'Source: Marklund
		//'Log(Kr)=10.9708*(D/(D+13))-0.0124*H-0.4923*Ln(H)-1.2063 
		//'-------------------------------------------------------------------
		public double MarklundG12(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// −0.4923·ln H and −0.0124·H both decrease with height, so a taller stem of equal
				// DBH gets less branch mass.
				BranchBiomass = Math.Exp(10.9708 * (DBH / (DBH + 13)) - 0.0124 * Height - 0.4923 * Math.Log(Height) - 1.2063);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Birch
		//'Source: Marklund
		//'Log(Kr)=3.6518 *(D/(D+18))+0.0493 *H+1.0129 *Ln(H)-4.6351 
		//'-------------------------------------------------------------------
		public double MarklundG20(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// The DBH term is bounded by 3.6518, the smallest DBH coefficient among the
				// Marklund branch functions here, so DBH moves this result less than in the
				// others.
				BranchBiomass = Math.Exp(3.6518 * (DBH / (DBH + 18)) + 0.0493 * Height + 1.0129 * Math.Log(Height) - 4.6351);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Norway spruce
		//'Source: Marklund
		//'Log(Kr)=9.7809*(D/(D+12))-0.4873*Ln(H)-1.8551 
		//'-------------------------------------------------------------------
		public double MarklundG16(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// At fixed DBH the result is proportional to H^−0.4873, so doubling Height
				// multiplies it by about 0.713.
				BranchBiomass = Math.Exp(9.7809 * (DBH / (DBH + 12)) - 0.4873 * Math.Log(Height) - 1.8551);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Contorta pine
		//'Source: Marklund
		//'Log(Kr)=10.6686*(D/(D+17))-3.3645 
		//'-------------------------------------------------------------------
		public double MarklundG26(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			// Only DBH is checked, matching the DBH-only formula.
			if(DBH > 0) {
				DBH = DBH / 10; // cm

				// Upper bound as DBH grows is exp(10.6686 − 3.3645) = exp(7.3041) ≈ 1486.
				BranchBiomass = Math.Exp(10.6686 * (DBH / (DBH + 17)) - 3.3645);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Broad-leaf species
		//'Source: Marklund
		//'Log(Kr)= 13.3703*(D/(D+8))-6.3851 
		//'-------------------------------------------------------------------
		public double MarklundG28(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				// Example: DBH 100 mm → 10 cm, 10/18 = 0.5556, times 13.3703 = 7.428, minus 6.3851
				// = 1.043, exp ≈ 2.84.
				BranchBiomass = Math.Exp(13.3703 * (DBH / (DBH + 8)) - 6.3851);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Scots pine
		//'Source: Marklund
		//Log(Kr)=10.4621*(D/(D+13))-1.5211*Ln(H)+1.0179*Ln(Hcb)+0.0121*IPine+0.011*ISpruce-1.1209 
		//'-------------------------------------------------------------------
		public double MarklundG13(StemClass stem) {
			double BranchBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm
			// CBH must stay positive after HCR is subtracted; with its positive coefficient, CBH 0
			// yields 0 and a negative CBH yields NaN.
			double CBH = stem.Height - stem.HCR; // cm
			double IPine = 0;
			double ISpruce = 0;

			// As in MarklundT32, only one of IPine and ISpruce is non-zero; here both coefficients
			// are positive, so site index raises branch mass.
			if(stem.SIPine)
				IPine = stem.SiteIndex;
			else ISpruce = stem.SiteIndex;

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				BranchBiomass = Math.Exp(10.4621 * (DBH / (DBH + 13)) - 1.5211 * Math.Log(Height) + 1.0179 * Math.Log(CBH) + 0.0121 * IPine + 0.011 * ISpruce - 1.1209);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Norway spruce
		//'Source: Marklund
		//'Log(Kr)=8.4127*(D/(D+12))-1.5628*Ln(H)+1.4032*Ln(Hcb)-1.5732
		//'-------------------------------------------------------------------
		public double MarklundG17(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				// CBH^1.4032 · H^−1.5628 can be written (CBH/H)^1.4032 · H^−0.1596, so for a fixed
				// crown ratio the result still falls slowly with Height.
				BranchBiomass = Math.Exp(8.4127 * (DBH / (DBH + 12)) - 1.5628 * Math.Log(Height) + 1.4032 * Math.Log(CBH) - 1.5732);
				return BranchBiomass;
			} else return 0;
		}
	
		//'-------------------------------------------------------------------
		//'Branch biomass function
		//'Source: Elfving 2001
		//'Log(Mb)=-4.619+4.269*Ln(DBH)-1.858*Ln(H)+Log(1+2.797*Exp(-6.235+2.797*Ln(DBH)))  
		//'-------------------------------------------------------------------
		public double ElfvingContortaBranches(StemClass stem) {
			double BranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// a and b are separate exponents whose exponentials are added below, so the result
				// is a sum of two power-law terms in DBH.
				double a = -4.619 + 4.269 * Math.Log(DBH) - 1.858 * Math.Log(Height);
				double b = -6.235 + 2.797 * Math.Log(DBH);
				// Example: DBH 200 mm and Height 1500 cm give a = −4.619 + 12.789 − 5.032 ≈ 3.138
				// and b = −6.235 + 8.379 ≈ 2.144, so the result is about 23.07 + 8.53 = 31.6.
				BranchBiomass = Math.Exp(a) + Math.Exp(b);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Needle biomass function
		//'Source: Elfving 2001
		//'Log(Needle)=-1.708+1.759*Ln(DBH)-1.432*H/DBH  
		//'-------------------------------------------------------------------
		public double ElfvingContortaNeedles(StemClass stem) {
			double NeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Height/DBH divides metres by centimetres as converted above; for 15 m and 20 cm
				// it is 0.75, giving −1.708 + 5.269 − 1.074 = 2.487 and exp ≈ 12.0.
				double a = -1.708 + 1.759 * Math.Log(DBH) - 1.432 * (Height / DBH);
				NeedleBiomass = Math.Exp(a);
				return NeedleBiomass;
			} else return 0;
		}
	
		//'-------------------------------------------------------------------
		//'Branch biomass function, Birch
		//'Source: Marklund
		//'Log(Kr)=5.6333 *(D/(D+18))+2.7826 *Ln(H)-1.746 *Ln(Hcb)-5.3924 
		//'-------------------------------------------------------------------
		public double MarklundG21(StemClass stem) {
			double BranchBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				// CBH has a negative exponent here, so CBH of 0 drives the exponent to +Infinity
				// and the result to Infinity; HCR below Height is a precondition.
				BranchBiomass = Math.Exp(5.6333 * (DBH / (DBH + 18)) + 2.7826 * Math.Log(Height) - 1.746 * Math.Log(CBH) - 5.3924);
				return BranchBiomass;
			} else return 0;
		}
	
		//'-------------------------------------------------------------------
		//'Branch biomass function, Contorta pine
		//'Source: Marklund
		//'Log(Kr)= 10.6925*(D/(D+17))-0.0196*IPine-0.0188*ISpruce-0.0305*NKO   
		//'-------------------------------------------------------------------
		public double MarklundG27(StemClass stem, double NKO) {
			double BranchBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm
			double IPine = 0;
			double ISpruce = 0;

			if(stem.SIPine)
				IPine = stem.SiteIndex;
			else ISpruce = stem.SiteIndex;

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				// Each site-index unit multiplies the result by exp(−0.0196) ≈ 0.981 for pine or
				// exp(−0.0188) ≈ 0.981 otherwise, and each NKO unit by exp(−0.0305) ≈ 0.970.
				BranchBiomass = Math.Exp(10.6925 * (DBH / (DBH + 17)) - 0.0196 * IPine - 0.0188 * ISpruce - 0.0305 * NKO);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Broadleaf
		//'Source: Marklund
		//'Log(Kr)= 13.614*(D/(D+8))-0.0204*IPine-0.0211*ISpruce-6.0559
		//'-------------------------------------------------------------------
		public double MarklundG29(StemClass stem) {
			double BranchBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm
			double IPine = 0;
			double ISpruce = 0;

			// Site index is split by SIPine in the same way as in MarklundT32.
			if(stem.SIPine)
				IPine = stem.SiteIndex;
			else ISpruce = stem.SiteIndex;
	
			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// With zero site index the result tends, for large DBH, to exp(13.614 − 6.0559) =
				// exp(7.5581) ≈ 1916.
				BranchBiomass = Math.Exp(13.614 * (DBH / (DBH + 8)) - 0.0204 * IPine - 0.0211 * ISpruce - 6.0559);
				return BranchBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Leaf-needle biomass function, Scots pine
		//'Source: Marklund
		//'Log(Bl)=8.2827*(D/(D+7))+0.0393*H+0.5772*Ln(H)-3.5686
		//'-------------------------------------------------------------------
		public double MarklundB2(StemClass stem) {
			double LeafNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Example: DBH 20 cm and Height 18 m give 8.2827·20/27 = 6.135, plus 0.707 and
				// 1.668, minus 3.5686, which is 4.942 and exp ≈ 140.
				LeafNeedleBiomass = Math.Exp(8.2827 * (DBH / (DBH + 7)) + 0.0393 * Height + 0.5772 * Math.Log(Height) - 3.5686);
				return LeafNeedleBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Leaf-needle biomass function, Lodgepole pine
		//'Source: Marklund
		//'Log(Bl)= 12.7821*(D/(D+10))-0.8525*Ln(H)-0.0409*NKO+0.0432 
		//'-------------------------------------------------------------------
		public double MarklundB12(StemClass stem, double NKO) {
			double LeafNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// Height enters only as H^−0.8525, and each NKO unit multiplies the result by
				// exp(−0.0409) ≈ 0.960.
				LeafNeedleBiomass = Math.Exp(12.7821 * (DBH / (DBH + 10)) - 0.8525 * Math.Log(Height) - 0.0409 * NKO + 0.0432);
				return LeafNeedleBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Leaf-needle biomass function, Norway spruce
		//'Source: Marklund
		//'Log(Bl)= 11.2872*(D/(D+30))-0.3081*H+2.6821*Ln(H)-6.6237 
		//'-------------------------------------------------------------------
		public double MarklundB16(StemClass stem) {
			double LeafNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// −0.3081·H + 2.6821·ln H peaks at H = 2.6821/0.3081 ≈ 8.7 m, so foliage mass
				// rises with Height up to there and falls beyond.
				LeafNeedleBiomass = Math.Exp(11.2872 * (DBH / (DBH + 30)) - 0.3081 * Height + 2.6821 * Math.Log(Height) - 6.6237);
				return LeafNeedleBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Leaf-needle biomass function, Broad-leaf pine
		//'Source: Marklund
		//'Log(Bl)= 10.7485*(D/(D+10))-1.2066*Ln(H)+1.0409*Ln(Hcb)-0.0415*NKO+0.0282
		//'-------------------------------------------------------------------
		public double MarklundB13(StemClass stem, double NKO) {
			double LeafNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			// CBH follows the same rule as elsewhere in the class: HCR must stay below Height or
			// Math.Log(CBH) leaves the finite range.
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres
				Height = Height / 100; // metres

				// The result is proportional to CBH^1.0409 / H^1.2066, and each NKO unit
				// multiplies it by exp(−0.0415) ≈ 0.959.
				LeafNeedleBiomass = Math.Exp(10.7485 * (DBH / (DBH + 10)) - 1.2066 * Math.Log(Height) + 1.0409 * Math.Log(CBH) - 0.0415 * NKO + 0.0282);
				return LeafNeedleBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Leaf biomass function, Birch
		//'Source: Marklund
		//'Log(Bl)=12.0799*(D/(D+30))-0.3448*H+2.7062*Ln(H)+1.5634*HOH-0.0914*NKO-0.67 
		//'-------------------------------------------------------------------
		public double MarklundB17(StemClass stem, double NKO, double HOH) {
			double LeafNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				Height = Height / 100; // metres

				// −0.3448·H + 2.7062·ln H peaks near 7.85 m; each HOH unit multiplies the result
				// by exp(1.5634) ≈ 4.78 and each NKO unit by exp(−0.0914) ≈ 0.913.
				LeafNeedleBiomass = Math.Exp(12.0799 * (DBH / (DBH + 30)) - 0.3448 * Height + 2.7062 * Math.Log(Height) + 1.5634 * HOH - 0.0914 * NKO - 0.67);
				return LeafNeedleBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Pine
		//'Source: Repola 2009 "Biomass equations for birch in Finland"
		//'non-corrected
		//'-------------------------------------------------------------------
		public double Repola1PineLivingBranches(StemClass stem) {
			double PineBranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres

				// Every Repola method feeds this linear transform of DBH in cm into its Z/(Z+k)
				// ratios; DBH 20 cm gives Z = 27.
				double Z = 2 + 1.25 * DBH;

				Height = Height / 100; // metres
				// Height is rescaled after Z is formed, which is harmless since Z uses only DBH;
				// CBH enters as CBH^1.058 and needs HCR below Height.
				PineBranchBiomass = Math.Exp(-5.224 + 13.022 * (Z / (Z + 12)) - 4.867 * (Height / (Height + 8)) + 1.058 * Math.Log(CBH) + 0.043500000000000004);
				return PineBranchBiomass;
			} else return 0;
		}

		/// <summary>
		/// DBH-only method, so only DBH is checked before the transform.
		/// </summary>
		public double Repola1PineDeadBranches(StemClass stem) {
			double PineDeadBranchBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The factor 1.242 multiplies the exponential rather than sitting inside it.
				// Example Z = 27: 10.789·27/43 = 6.775, minus 5.334 = 1.441, exp ≈ 4.22, times
				// 1.242 ≈ 5.24.
				PineDeadBranchBiomass = 1.242 * Math.Exp(-5.334 + 10.789 * (Z / (Z + 16)));
				return PineDeadBranchBiomass;
			} else return 0;
		}

		/// <summary>
		/// Needles use the same inputs and CBH precondition as the pine living-branch method above.
		/// </summary>
		public double Repola1PineNeedles(StemClass stem) {
			double PineNeedlesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres

				double Z = 2 + 1.25 * DBH;

				Height = Height / 100; // metres
				// Height/(Height+1) is close to 1 for any real tree (18 m gives 0.947, 25 m gives
				// 0.962), so the −11.979 height term changes little between tall stems.
				PineNeedlesBiomass = Math.Exp(-2.385 + 15.022 * (Z / (Z + 4)) - 11.979 * (Height / (Height + 1)) + 1.116 * Math.Log(CBH) + 0.0645);
				return PineNeedlesBiomass;
			} else return 0;
		}

		/// <summary>
		/// Depends on DBH only, so Height is not read.
		/// </summary>
		public double Repola1PineStump(StemClass stem) {
			double PineStumpBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Z/(Z+12) stays below 1, so the result stays below exp(−6.739 + 12.658 + 0.0265)
				// ≈ 382.
				PineStumpBiomass = Math.Exp(-6.739 + 12.658 * (Z / (Z + 12)) + 0.0265);
				return PineStumpBiomass;
			} else return 0;
		}

		public double Repola1PineRoots(StemClass stem) {
			double PineRootsBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27: 15.931·27/35 = 12.290, and −9.601 + 12.290 + 0.0325 = 2.721, so
				// exp ≈ 15.2.
				PineRootsBiomass = Math.Exp(-9.601 + 15.931 * (Z / (Z + 8)) + 0.0325);
				return PineRootsBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Spruce
		//'Source: Repola 2009 "Biomass equations for birch in Finland"
		//'non-corrected
		//'-------------------------------------------------------------------
		public double Repola1SpruceLivingBranches(StemClass stem) {
			double SpruceBranchBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres

				double Z = 2 + 1.25 * DBH;

				Height = Height / 100; // metres
				// Same structure as the pine living-branch method, with Z/(Z+14),
				// Height/(Height+5) and CBH^0.959.
				SpruceBranchBiomass = Math.Exp(-2.945 + 12.698 * (Z / (Z + 14)) - 6.183 * (Height / (Height + 5)) + 0.959 * Math.Log(CBH) + 0.042499999999999996);
				return SpruceBranchBiomass;
			} else return 0;
		}

		/// <summary>
		/// Unlike the pine version, this dead-branch formula also uses Height, so both DBH and
		/// Height are checked.
		/// </summary>
		public double Repola1SpruceDeadBranches(StemClass stem) {
			// No initial value is needed: the variable is only read on the branch that assigns it,
			// which satisfies C# definite assignment.
			double SpruceDeadBranchBiomass;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Height enters as Height^1.068 in metres; the Height check keeps Math.Log finite.
				SpruceDeadBranchBiomass = 1.181 * Math.Exp(-5.467 + 6.252 * (Z / (Z + 18)) + 1.068 * Math.Log(Height));
				return SpruceDeadBranchBiomass;
			} else return 0;
		}

		public double Repola1SpruceNeedles(StemClass stem) {
			double SpruceNeedleBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm
			double CBH = stem.Height - stem.HCR; // cm

			if(DBH > 0 & Height > 0) {
				DBH = DBH / 10; // cm
				CBH = CBH / 100; // metres

				double Z = 2 + 1.25 * DBH;

				Height = Height / 100; // metres
				// With Z = 27 and H = 18 the DBH and height terms nearly cancel (14.185 − 14.756),
				// so CBH drives much of the result: CBH 8 m adds 2.433, the exponent becomes
				// 2.203, and the result is about 9.05.
				SpruceNeedleBiomass = Math.Exp(0.286 + 16.286 * (Z / (Z + 4)) - 15.576 * (Height / (Height + 1)) + 1.17 * Math.Log(CBH) + 0.0555);
				return SpruceNeedleBiomass;
			} else return 0;
		}

		public double Repola1SpruceStump(StemClass stem) {
			double SpruceStumpBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Z+26 keeps the ratio well below 1 for usual sizes; Z = 27 gives 0.509.
				SpruceStumpBiomass = Math.Exp(-3.962 + 11.725 * (Z / (Z + 26)) + 0.0615);
				return SpruceStumpBiomass;
			} else return 0;
		}

		public double Repola1SpruceRoots(StemClass stem) {
			double SpruceRootsBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27: 10.649·27/51 = 5.638, and −2.295 + 5.638 + 0.1095 = 3.452, so
				// exp ≈ 31.6.
				SpruceRootsBiomass = Math.Exp(-2.295 + 10.649 * (Z / (Z + 24)) + 0.1095);
				return SpruceRootsBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Branch biomass function, Birch
		//'Source: Repola 2009 "Biomass equations for birch in Finland"
		//'uneiinmit Korjaus (senteiinmital)
		//'-------------------------------------------------------------------
		public double Repola1BirchLivingBranches(StemClass stem) {
			double BirchBranchesBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Height appears only through Height/(Height+10), which changes slowly for tall
				// stems, so DBH dominates the result.
				BirchBranchesBiomass = Math.Exp(-4.279 + 14.731 * (Z / (Z + 16)) - 3.139 * (Height / (Height + 10)) + 0.053);
				return BirchBranchesBiomass;
			} else return 0;
		}

		public double Repola1BirchDeadBranches(StemClass stem) {
			double BirchDeadBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// As with pine, the factor 2.245 scales the exponential directly rather than
				// entering the exponent.
				BirchDeadBranchesBiomass = 2.245 * Math.Exp(-7.742 + 11.362 * (Z / (Z + 16)));
				return BirchDeadBranchesBiomass;
			} else return 0;
		}

		public double Repola1BirchLeafs(StemClass stem) {
			double BirchLeafsBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The large coefficients make small stems very sensitive: DBH 2 cm gives Z = 4.5
				// and exp(−6.42) ≈ 0.0016, while DBH 20 cm gives Z = 27 and exp(1.54) ≈ 4.7.
				BirchLeafsBiomass = Math.Exp(-29.566 + 33.372 * (Z / (Z + 2)) + 0.0385);
				return BirchLeafsBiomass;
			} else return 0;
		}

		public double Repola1BirchStump(StemClass stem) {
			double BirchStumpBiomass = 0;
			double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// DBH-only stump formula with the same Z+26 denominator as the spruce stump.
				BirchStumpBiomass = Math.Exp(-3.677 + 11.537 * (Z / (Z + 26)) + 0.0335);
				return BirchStumpBiomass;
			} else return 0;
		}

		public double Repola1BirchRoots(StemClass stem) {
			double BirchRootsBiomass;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Height enters as Height^0.892; both DBH and Height are checked because both are
				// read.
				BirchRootsBiomass = Math.Exp(-3.183 + 7.204 * (Z / (Z + 22)) + 0.892 * Math.Log(Height) + 0.037);
				return BirchRootsBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 7
		public double Repola2008Eq7BirchStemWood(StemClass stem) {
			double BirchStemWoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27 and H = 18: 9.651·27/39 = 6.681, plus 1.012·ln 18 = 2.925, and
				// with −4.879 and 0.004035 the exponent is 4.731, so exp ≈ 113.5.
				BirchStemWoodBiomass = Math.Exp(-4.879 + 9.651 * (Z / (Z + 12)) + 1.012 * Math.Log(Height) + 0.004035);
				return BirchStemWoodBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 8
		public double Repola2008Eq8BirchStemBark(StemClass stem) {
			double BirchStemBarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;

				// Height/(Height+20) has a positive coefficient, so bark mass grows with Height
				// but levels off for tall stems.
				BirchStemBarkBiomass = Math.Exp(-5.401 + 10.061 * (Z / (Z + 12)) + 2.657 * (Height / (Height + 20)) + 0.02743);
				return BirchStemBarkBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 9
		public double Repola2008Eq9BirchLivingBranches(StemClass stem)
		{
			double BirchBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Same form as Repola1BirchLivingBranches, with a larger DBH coefficient and a
				// stronger negative height term.
				BirchBranchesBiomass = Math.Exp(-4.152 + 15.874 * (Z / (Z + 16)) - 4.407 * (Height / (Height + 10)) + 0.05197499999999999);
				return BirchBranchesBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 10
		public double Repola2008Eq10BirchDeadBranches(StemClass stem) {
			double BirchDeadBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The factor 2.0737 multiplies the exponential directly, as in the other
				// dead-branch methods.
				BirchDeadBranchesBiomass = 2.0737 * Math.Exp(-8.335 + 12.402 * (Z / (Z + 16)));
				return BirchDeadBranchesBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 12
		public double Repola2008Eq12BirchFoliage(StemClass stem) {
			double BirchLeafsBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The coefficients equal those of Repola1BirchLeafs, so both methods return the
				// same value for the same stem.
				BirchLeafsBiomass = Math.Exp(-29.566 + 33.372 * (Z / (Z + 2)) + 0.0385);
				return BirchLeafsBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 13
		public double Repola2008Eq13BirchStump(StemClass stem) {
			double BirchStumpBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// DBH-only stump formula; only DBH is checked.
				BirchStumpBiomass = Math.Exp(-3.574 + 11.304 * (Z / (Z + 26)) + 0.03348);
				return BirchStumpBiomass;
			} else return 0;
		}

		//'Repola 2008 Equation 14
		public double Repola2008Eq14BirchRoots(StemClass stem) {
			double BirchRootsBiomass;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Height^1.033 in metres; the Height check keeps Math.Log finite.
				BirchRootsBiomass = Math.Exp(-3.223 + 6.497 * (Z / (Z + 22)) + 1.033 * Math.Log(Height) + 0.037385);
				return BirchRootsBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 4
		public double Repola2009Eq4PineStemWood(StemClass stem) {
			double PineStemWoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27 and H = 18: 8.103·27/41 = 5.336, 5.066·18/30 = 3.040, and −3.721
				// + 5.336 + 3.040 + 0.0055 = 4.660, so exp ≈ 105.7.
				PineStemWoodBiomass = Math.Exp(-3.721 + 8.103 * (Z / (Z + 14)) + 5.066 * (Height / (Height + 12)) + 0.0055);
				return PineStemWoodBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 5
		public double Repola2009Eq5PineStemBark(StemClass stem) {
			double PineStemBarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Bark grows with Height as Height^0.357, which is much weaker than the DBH term.
				PineStemBarkBiomass = Math.Exp(-4.548 + 7.997 * (Z / (Z + 12)) + 0.357 * Math.Log(Height) + 0.038);
				return PineStemBarkBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 6
		public double Repola2009Eq6PineLivingBranches(StemClass stem) {
			double PineLivingBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Living branches fall with Height at fixed DBH through the −2.618 coefficient on
				// Height/(Height+12).
				PineLivingBranchesBiomass = Math.Exp(-6.162 + 15.075 * (Z / (Z + 12)) - 2.618 * (Height / (Height + 12)) + 0.065);
				return PineLivingBranchesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 8
		public double Repola2009Eq8PineDeadBranches(StemClass stem) {
			double PineDeadBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The factor 0.911 is below 1, so it shrinks the exponential rather than enlarging
				// it, unlike the pine factor 1.242 above.
				PineDeadBranchesBiomass = 0.911 * Math.Exp(-5.201 + 10.574 * (Z / (Z + 16)));
				return PineDeadBranchesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 7
		public double Repola2009Eq7PineNeedles(StemClass stem) {
			double PineNeedlesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; //cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Height/(Height+1) is nearly constant for tall stems, so needle mass depends
				// mostly on Z/(Z+6).
				PineNeedlesBiomass = Math.Exp(-6.303 + 14.472 * (Z / (Z + 6)) - 3.976 * (Height / (Height + 1)) + 0.11349999999999999);
				return PineNeedlesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 10
		public double Repola2009Eq10PineStump(StemClass stem) {
			double PineStumpBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// DBH-only stump formula; only DBH is checked.
				PineStumpBiomass = Math.Exp(-6.753 + 12.681 * (Z / (Z + 12)) + 0.027);
				return PineStumpBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 11
		public double Repola2009Eq11PineRoots(StemClass stem) {
			double PineRootsBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27: 13.408·27/42 = 8.619, and −5.55 + 8.619 + 0.0395 = 3.109, so exp
				// ≈ 22.4.
				PineRootsBiomass = Math.Exp(-5.55 + 13.408 * (Z / (Z + 15)) + 0.0395);
				return PineRootsBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 12
		public double Repola2009Eq12SpruceStemWood(StemClass stem) {
			double SpruceStemWoodBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;
				// Height enters twice, as Height^0.869 and as exp(0.015·Height), so both terms
				// raise stem wood with Height.
				SpruceStemWoodBiomass = Math.Exp(-3.555 + 8.042 * (Z / (Z + 14)) + 0.869 * Math.Log(Height) + 0.015 * Height + 0.009);
				return SpruceStemWoodBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 13
		public double Repola2009Eq13SpruceStemBark(StemClass stem) {
			double SpruceStemBarkBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;

				// Bark grows with Height as Height^0.436.
				SpruceStemBarkBiomass = Math.Exp(-4.548 + 9.448 * (Z / (Z + 18)) + 0.436 * Math.Log(Height) + 0.032);
				return SpruceStemBarkBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 14
		public double Repola2009Eq14SpruceLivingBranches(StemClass stem) {
			double SpruceLivingBranchesBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;

				// Same living-branch form as the pine equation, with Z/(Z+13) and
				// Height/(Height+5).
				SpruceLivingBranchesBiomass = Math.Exp(-4.214 + 14.508 * (Z / (Z + 13)) - 3.277 * (Height / (Height + 5)) + 0.06);
				return SpruceLivingBranchesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 16
		public double Repola2009Eq16SpruceDeadBranches(StemClass stem) {
			double SpruceDeadBranchesBiomass;
		    double DBH = stem.DBH; // DBH, mm
		    double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				Height = Height / 100; // m
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// The factor 1.343 scales the exponential directly, and Height enters as
				// Height^0.513.
				SpruceDeadBranchesBiomass = 1.343 * Math.Exp(-4.85 + 7.702 * (Z / (Z + 18)) + 0.513 * Math.Log(Height));
				return SpruceDeadBranchesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 15
		public double Repola2009Eq15SpruceNeedles(StemClass stem) {
			double SpruceNeedlesBiomass = 0;
			double DBH = stem.DBH; // DBH, mm
			double Height = stem.Height; // cm

			if(DBH > 0 & Height > 0) {
				//initial conversions
				DBH = DBH / 10; // cm
				Height = Height / 100; // m

				double Z = 2 + 1.25 * DBH;

				// Needle mass falls with Height through −3.415·Height/(Height+1), which changes
				// little for tall stems.
				SpruceNeedlesBiomass = Math.Exp(-2.994 + 12.251 * (Z / (Z + 10)) - 3.415 * (Height / (Height + 1)) + 0.098);
				return SpruceNeedlesBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 18
		public double Repola2009Eq18SpruceStump(StemClass stem) {
			double SpruceStumpBiomass = 0;
		    double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// DBH-only stump formula; only DBH is checked.
				SpruceStumpBiomass = Math.Exp(-3.964 + 11.73 * (Z / (Z + 26)) + 0.0615);
				return SpruceStumpBiomass;
			} else return 0;
		}

		//'Repola 2009 Equation 19
		public double Repola2009Eq19SpruceRoots(StemClass stem) {
			double SpruceRootsBiomass = 0;
			double DBH = stem.DBH; // DBH, mm

			if(DBH > 0) {
				DBH = DBH / 10; // cm

				double Z = 2 + 1.25 * DBH;

				// Example Z = 27: 10.646·27/51 = 5.636, and −2.294 + 5.636 + 0.1095 = 3.452, so
				// exp ≈ 31.6.
				SpruceRootsBiomass = Math.Exp(-2.294 + 10.646 * (Z / (Z + 24)) + 0.1095);
				return SpruceRootsBiomass;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Top Diameter functions
		//'Pulpmaille 21.11.2011
		//'-------------------------------------------------------------------
		//Returns diameter at length x from bottom on sawlog
		public double DXB(StemClass stem, int X) {
			// The diameter at position X is found on a straight line through two known points,
			// (L2, D1) near the butt and (L1, D2) lower down. X, Length and BH are measured from
			// the butt in the same units. Example: first log Length 400, DiaTOB 250, BH 130, DBH
			// 300, X 200 gives 250 + (50/270)·200 ≈ 287.0.
			double L1 = 0;
			double D2 = 0;
			double L2 = 0;
			double D1;
			// && short-circuits, so Logs[0] is indexed only when the list is non-empty; a first
			// log without a positive top diameter yields 0.
			if(stem.Logs.Count > 0 && stem.Logs[0].DiaTOB > 0) {
				D1 = stem.Logs[0].DiaTOB;
				L2 = stem.Logs[0].Length;
				// When the first log ends at or below breast height, the first point moves to the
				// top of the first log whose cumulative end lies above BH.
				if(L2 <= stem.BH) {
					int n = 0;
					// n is the cumulative length from the butt including the current log; if no
					// cumulative length passes BH, D1 and L2 keep the first log's values.
					foreach(LogClass log in stem.Logs) {
						n += log.Length;
						if(n > stem.BH) {
							D1 = log.DiaTOB;
							L2 = n;
							break;
						}
					}
				}
				// The second point is DBH at BH when both are known and BH differs from L2.
				// Otherwise it is the first log's mid diameter at half its length, or failing that
				// its top diameter at half its length.
				if(stem.BH > 0 & stem.BH != L2 & stem.DBH > 0) {
					D2 = stem.DBH;
					L1 = stem.BH;
				} else if(stem.Logs[0].DiaMOB > 0 & stem.Logs[0].DiaMOB != L2) {
					D2 = stem.Logs[0].DiaMOB;
					L1 = stem.Logs[0].Length * 0.5;
				} else {
					D2 = stem.Logs[0].DiaTOB;
					L1 = stem.Logs[0].Length * 0.5;
				}
				// Returns 0 when the two points coincide, which would divide by zero.
				if(L2 - L1 == 0)
					return 0;
				else
					return D1 + ((D2 - D1) / (L2 - L1)) * (L2 - (double)X);
			}
			else return 0;
		}
		//Returns diameter at X m above line connecting end points of piece of wood
		public double DPWL(StemClass stem) {
			// Only the last log is used; an empty Logs list makes i −1, and the method returns 0.
			int i = stem.Logs.Count - 1;
			double Dpwl = 0;
			if(i >= 0) {
				LogClass log = stem.Logs[i];
				if(log.Length > 0) {
					// The cascade estimates taper per length unit from the first available lower
					// diameter: mid diameter over half the length, bottom diameter over the full
					// length, the previous log's top over this length, or for a single log DBH
					// over Length − BH. That rate times 100 is added to DiaTOB. Example: DiaTOB
					// 200, DiaMOB 220, Length 400 gives 200 + 20/200·100 = 210.
					if(log.DiaMOB > 0 & log.DiaMOB > log.DiaTOB)
						Dpwl = log.DiaTOB + (log.DiaMOB - log.DiaTOB) / (0.5 * log.Length) * 100;
					else if(log.DiaBOB > 0 & log.DiaBOB > log.DiaTOB)
						Dpwl = log.DiaTOB + ((log.DiaBOB - log.DiaTOB) / (double)log.Length) * 100;
					else if(i > 0 && stem.Logs[i - 1].DiaTOB > 0 && stem.Logs[i - 1].DiaTOB > log.DiaTOB)
						Dpwl = log.DiaTOB + ((stem.Logs[i - 1].DiaTOB - log.DiaTOB) / (double)log.Length) * 100;
					else if(i == 0 && stem.DBH > 0 && stem.BH > 0 && log.Length > stem.BH)
						Dpwl = log.DiaTOB + (stem.DBH - log.DiaTOB) / ((double)log.Length - (double) stem.BH) * 100;
					else
						return 0;

					// The result is floored at the log's own top diameter.
					if(Dpwl < log.DiaTOB) Dpwl = log.DiaTOB;
					return Dpwl;
				} else return 0;
			} else return 0;
		}


		//'-------------------------------------------------------------------
		//'Top Value functions
		//'Pulpmaille 21.11.2011
		//'-------------------------------------------------------------------

		//'-------------------------------------------------------------------
		//'Top cone volume function Koivuniemi & Mäkelä, (2000)
		//'Source: Muurinen 2005
		//'DensityR is the dry density (kg/m3) of the tree component, and Jcone is
		//'the dry mass of the cone in kilograms.
		//'-------------------------------------------------------------------
		public double TopCone(StemClass stem, double DryDens, bool ReturnTopAbove50) {
			// DPW is in mm, and stem.Height − stem.HPW is the length of the top above HPW in cm.
			double DPW = stem.DPW;
			// Limit is kept in dm, so 0.5 stands for the 50 mm diameter.
			double Limit = 0.5; // Limit = 50 mm.
			double HPW = stem.Height - stem.HPW; // cm , latvan korkeus
			if(DPW > 0 & HPW > 0) {
				// With diameter falling linearly from DPW to 0 at the tip, 50 mm lies H50 above
				// the base of the top, and HPW − H50 = 50/DPW·HPW is the part thinner than 50 mm.
				double H50 = (1 - 50 / DPW) * HPW; // DPW mm, H50 is the length of the top remaining when the pulpwood stem is
				// topped at the height where the diameter is 50 mm
				HPW = HPW / 10.0; // Convert to dm
				H50 = H50 / 10.0; // Convert to dm
				DPW = DPW / 100.0; // dm
				// A top already thinner than the limit is treated as one cone: Limit becomes DPW
				// and H50 0, so the top-above case returns the whole cone and the bottom case
				// returns 0.
				if(DPW < Limit) {
					Limit = DPW;
					H50 = 0;
				}
				// Volumes are cones, d²·π/4·h/3 in dm³, and × DryDens/1000 gives kg with DryDens
				// in kg/m³. Example: DPW 100 mm, top 400 cm, DryDens 400 gives 1.309 dm³ ≈ 0.52 kg
				// above 50 mm and 9.163 dm³ ≈ 3.67 kg below.
				if(ReturnTopAbove50) {
					//'-------------------------------------------------------------------
					//'Cone volume function Kellomäki et al 1979, for topAbove
					//'-------------------------------------------------------------------
					return Math.Pow(Limit, 2) * Math.PI / 4 * 1.0 / 3.0 * (HPW - H50) * DryDens / 1000.0;
				}
				//'-------------------------------------------------------------------
				//'Cone volume function Kellomäki et al 1979, for bottomLimit
				//'-------------------------------------------------------------------
				else if(DPW > Limit)
					return (Math.Pow(DPW, 2) * Math.PI / 4 * 1.0 / 3.0 * HPW - Math.Pow(Limit, 2) * Math.PI / 4 * 1.0 / 3.0 * (HPW - H50)) * DryDens / 1000.0;
				else
					return 0;
			} else return 0;
		}
		/// <summary>
		/// Same computation as the three-argument overload, but with the limit diameter supplied by
		/// the caller in mm; LimitDiameter 50 reproduces that overload exactly.
		/// </summary>
		public double TopCone(StemClass stem, double DryDens, bool ReturnTopAboveLimit, double LimitDiameter) {
			double DPW = stem.DPW;
			// Dividing by 100 turns the mm limit into dm, matching DPW after its rescaling below.
			double Limit = LimitDiameter / 100;
			double HPW = stem.Height - stem.HPW; // cm , latvan korkeus
			if(DPW > 0 & HPW > 0) {
				// H50 is computed from the mm values before any rescaling, so LimitDiameter and
				// DPW must share units.
				double H50 = (1 - LimitDiameter / DPW) * HPW; // DPW mm, H50 is the length of the top remaining when the pulpwood stem is
				// topped at the height where the diameter is LimitDiameter
				HPW = HPW / 10.0; // Convert to dm
				H50 = H50 / 10.0; // Convert to dm
				DPW = DPW / 100.0; // dm
				// A top thinner than the requested limit collapses to one whole cone, as in the
				// other overload.
				if(DPW < Limit) {
					Limit = DPW;
					H50 = 0;
				}
				if(ReturnTopAboveLimit) {
					//'-------------------------------------------------------------------
					//'Cone volume function Kellomäki et al 1979, for topAbove
					//'-------------------------------------------------------------------
					return Math.Pow(Limit, 2) * Math.PI / 4 * 1.0 / 3.0 * (HPW - H50) * DryDens / 1000.0;
				}
				//'-------------------------------------------------------------------
				//'Cone volume function Kellomäki et al 1979, for bottomLimit
				//'-------------------------------------------------------------------
				else if(DPW > Limit)
					return (Math.Pow(DPW, 2) * Math.PI / 4 * 1.0 / 3.0 * HPW - Math.Pow(Limit, 2) * Math.PI / 4 * 1.0 / 3.0 * (HPW - H50)) * DryDens / 1000.0;
				else
					return 0;
			} else return 0;
		}

		//'-------------------------------------------------------------------
		//'Crown base height function Mäkinen 2004 (Langsaeter 1941 and Sloboda 1976)
		//'-------------------------------------------------------------------
		public double HCRPine(StemClass stem) {
			// The expression simplifies to 0.808·Height − 2.396·DBH, in cm with DBH in mm; Height
			// 2000 cm and DBH 250 mm give 1616 − 599 = 1017 cm.
			double hcr = 100 * (stem.Height * .01 - (2.396 * stem.DBH + 19.2 * stem.Height * 0.01) / 100);
			// Negative values are clamped to 0; for example, Height 500 cm and DBH 200 mm give 404
			// − 479.2 < 0.
			if(hcr > 0)
				return hcr;
			else
				return 0;
		}

		//'-------------------------------------------------------------------
		//'Crown base height function
		//'-------------------------------------------------------------------
		public double HCRSpruce(StemClass stem) {
			// Simplifies to 0.6247·Height − 2.5694·DBH; Height 2000 cm and DBH 250 mm give about
			// 607 cm, clamped to 0 when negative.
			double hcr = 100 * (stem.Height * .01 - (2.5694 * stem.DBH + 37.53 * stem.Height * 0.01) / 100);
			if(hcr > 0)
				return hcr;
			else
				return 0;

		}
		//'-------------------------------------------------------------------
		//'Height for top log scaling diameter functions
		//'Kilponen & Malinen
		//'-------------------------------------------------------------------

		public double KiljHeightPine(StemClass stem) {
			// Kilponen & Malinen 
			// Mäntytukin latvan mittakohdan läpimitan laskeminen
			double L = DXB(stem, 200); // mm
			// S is HPW divided by 10, the same rescaling TopCone uses to turn cm into dm.
			double S = stem.HPW / 10.0; // dm
			double D = stem.DPW; // mm
			// J comes from DPWL, the diameter extrapolated 100 length units below the top of the
			// last log, so J is at least that log's top diameter.
			double J = DPWL(stem); // mm
			double z = 0;

			// If any of L, S, D or J is not positive, the regression is skipped and z stays 0; the
			// later steps then decide the result alone.
			if(L > 0 & S > 0 & D > 0 & J > 0) {
				z = 93.78 - 24.579 * Math.Log(L) + 1.093 * S + 25.374 * (D / J) + 0.507 * D;
			}

			// Muutetaan graafiset regressioyhtälöt data-aineistoa vastaaviksi
			z = z * 10.0;
			// dd is the taper J − D spread over 100 units and is floored at 0.15; J − D of 15 or
			// less gives 0.15.
			double dd = ((J - D) / 100.0);
			if(dd <= 0.15) {
				dd = 0.15;
			}
			// Negative regression values are raised to 0 before the taper cap is applied.
			if(z < 0) z = 0;
			// When the implied taper D/(z − HPW) is below dd, or z lies below HPW so the ratio is
			// negative, z is set to HPW + DPW/dd. For DPW above 0 the result therefore lies
			// between HPW and HPW + DPW/dd; for example, DPW 80, J 110 and HPW 1500 give at most
			// 1500 + 80/0.3 ≈ 1766.7.
			if(dd > D / (z - stem.HPW)) {
				z = stem.HPW + stem.DPW / dd;
			}
			return z;
		}

		/// <summary>
		/// Same steps as KiljHeightPine with spruce coefficients and DXB taken at 100 instead of
		/// 200.
		/// </summary>
		public double KiljHeightSpruce(StemClass stem) {
			//Kilponen & Malinen
			//KuuselKuorellisenTukinLatvanL
			double L = DXB(stem, 100); // mm
			double S = stem.HPW / 10.0; // dm
			double D = stem.DPW; // mm
			double J = DPWL(stem); // mm
			double z = 0;

			if(L > 0 & S > 0 & D > 0 & J > 0) {
				z = 69.244 - 20.755 * Math.Log(L) + 0.686 * D + 1.086 * S + 21.651 * (D / J);
			}

			//Graafiset regressioyhtälöt aineiston mukaisiksi
			z = z * 10.0;
			// dp is the same floored taper as dd in the pine version; if z equals HPW the double
			// division is infinite and the cap is skipped.
			double dp = ((J - D) / 100.0);
			if(dp <= 0.15) {
				dp = 0.15;
			}
			if(z < 0) z = 0;
			if(dp > D / (z - stem.HPW)) {
				z = stem.HPW + stem.DPW / dp;
			}
			return z;
		}

		/// <summary>
		/// Same steps as the spruce version with birch regression coefficients.
		/// </summary>
		public double KiljHeightBirch(StemClass stem) {
			//Koivukuorellisen puutavaran latvanlaskentayhtälö
			double L = DXB(stem, 100); // mm
			double S = stem.HPW / 10.0; // dm
			double D = stem.DPW; // mm
			double J = DPWL(stem); // mm
			double z = 0;

			if(L > 0 & S > 0 & D > 0 & J > 0) {
				z = 160.388 - 37.517 * Math.Log(L) + 1.151 * S + 0.832 * D + 10.533 * (D / J);
			}

			//Graafiset regressioyhtälöt aineiston mukaisiksi
			z = z * 10.0;
			double dp = ((J - D) / 100.0);
			if(dp <= 0.15) {
				dp = 0.15;
			}
			if(z < 0) z = 0;
			if(dp > D / (z - stem.HPW)) {
				z = stem.HPW + stem.DPW / dp;
			}
			return z;
		}

		/// <summary>
		/// Inverse hyperbolic tangent from 0.5·ln((1+x)/(1−x)); x of ±1 gives ±Infinity and |x|
		/// &gt; 1 gives NaN.
		/// </summary>
		public double Atanh(double x) {
			return Math.Log((1 + x) / (1 - x)) / 2;
		}

		//Converts WGS84 coordinates to Swedish RT90 coordinates
		public bool Convert_RT90(double lat, double lon, ref double x, ref double y, ref double h) {
			// x and y are overwritten before being read, so their incoming values are ignored; h
			// is read as the input ellipsoidal height and replaced by the adjusted height.
			try {
				double z;
				double a, f, e2, v;
				double n1, n2, n3;
				double p, t;
				double l4, l5, l6, l7;
				double di;

				// Multiplying degrees by Deg gives radians; lat and lon arrive in degrees.
				const double Deg = 0.017453292522222223; // radians per degree
				const double CentralMeridian = 0.2759064963668857; // radians

				a = 6378137;
				f = 0.003352810681182319;
				// e2 = f(2 − f) is the squared first eccentricity of the ellipsoid whose a and f
				// were just set.
				e2 = f * (2 - f);
				// v is the prime-vertical radius of curvature at the input latitude, needed for
				// the geocentric coordinates below.
				v = a / Math.Pow(1 - e2 * Math.Pow(Math.Sin(lat * Deg), 2), 0.5);
				// x, y and z here are geocentric Cartesian coordinates on the first ellipsoid,
				// reusing the output variables as scratch space.
				x = (v + h) * Math.Cos(lat * Deg) * Math.Cos(lon * Deg);
				y = (v + h) * Math.Cos(lat * Deg) * Math.Sin(lon * Deg);
				z = (v * (1 - e2) + h) * Math.Sin(lat * Deg);
				// n1, n2 and n3 apply a seven-parameter similarity transform: translations, small
				// rotation terms and a scale factor near 1 move the point to the second datum.
				n1 = -419.375 + 1.00000099496 * (x * 1 + y * -3.8117243605378085e-05 - z * 8.810253350748457e-06);
				n2 = -99.352 + 1.00000099496 * (-x * -3.8117243605378085e-05 + y + z * 4.1231371907314815e-06);
				n3 = -591.349 + 1.00000099496 * (8.810253350748457e-06 * x - 4.1231371907314815e-06 * y + z);

				// The second ellipsoid's a and f replace the first, so e2 is recomputed for it.
				a = 6377397.155;
				f = 0.003342773182174806;
				e2 = f * (2 - f);
				p = Math.Pow(Math.Pow(n1, 2) + Math.Pow(n2, 2), 0.5);
				// t is an auxiliary angle from p, the distance from the polar axis, used by the
				// closed-form latitude on the next line without iteration.
				t = Math.Atan(n3 / (p * Math.Pow(1 - e2, 0.5)));

				lat = Math.Atan((n3 + a * e2 / Math.Pow(1 - e2, 0.5) * Math.Pow(Math.Sin(t), 3)) / (p - a * e2 * Math.Pow(Math.Cos(t), 3)));
				// Math.Atan returns −π/2..π/2, so this longitude is right only while n1 is
				// positive.
				lon = Math.Atan(n2 / n1);
				v = a / Math.Pow(1 - e2 * Math.Pow(Math.Sin(lat), 2), 0.5);
				// h becomes the height above the second ellipsoid, from the distance to the axis
				// and the new v.
				h = p / Math.Cos(lat) - v;

				double B1, B2, B3, B4;
				double bB1, bB2, bB3, bB4, bB5;
				double bC1;
				double bD1, bD2, bD3;

				const double n0 = 1535000.0; //Origo 1

				const double k0 = 1; //Origo 2

				const double e0 = 6881500.0; //Origo 3

				const double FalseEasting = 1500000.0;

				// B1 to B4 are series coefficients in e2 that turn geodetic latitude into the
				// conformal latitude l7.
				B1 = e2;
				B2 = (1.0 / 6.0) * (5 * Math.Pow(e2, 2) - Math.Pow(e2, 3));
				B3 = (1.0 / 120.0) * (104 * Math.Pow(e2, 3) - 45 * Math.Pow(e2, 4));
				B4 = (1.0 / 1260.0) * (1237 * Math.Pow(e2, 4));
				l7 = (lat - Math.Sin(lat) * Math.Cos(lat) * (B1 + B2 * Math.Pow(Math.Sin(lat), 2) + B3 * Math.Pow(Math.Sin(lat), 4) + B4 * Math.Pow(Math.Sin(lat), 6)));
				// di = f/(2 − f) is the third flattening; the bB coefficients below are the
				// Gauss–Krüger projection series in it, with bB1 as the scaled meridian radius.
				di = (f / (2 - f));
				bB1 = a / (1 + di) * (1 + 0.25 * Math.Pow(di, 2) + (1.0 / 64.0) * Math.Pow(di, 4));
				bB2 = 0.5 * di - (2.0 / 3.0) * Math.Pow(di, 2) + (5.0 / 16.0) * Math.Pow(di, 3) + (41.0 / 180.0) * Math.Pow(di, 4);
				bB3 = (13.0 / 48.0) * Math.Pow(di, 2) - (3.0 / 5.0) * Math.Pow(di, 3) + (557.0 / 1440.0) * Math.Pow(di, 4);
				bB4 = (61.0 / 240.0) * Math.Pow(di, 3) - (103.0 / 140.0) * Math.Pow(di, 4);
				bB5 = (49561.0 / 161280.0) * Math.Pow(di, 4);
				// l4 is the longitude difference from the projection's central meridian in
				// radians.
				l4 = (lon - CentralMeridian);
				bC1 = Math.Atan(Math.Tan(l7) / Math.Cos(l4));
				l6 = Math.Cos(l7) * Math.Sin(l4);
				l5 = Atanh(l6);
				// x, the northing, comes from the sine-and-cosh series around bC1 with scale k0.
				x = k0 * bB1 * (bC1 + bB2 * Math.Sin(2.0 * bC1) * Math.Cosh(2.0 * l5) + bB3 * Math.Sin(4.0 * bC1) * Math.Cosh(4.0 * l5) + bB4 * Math.Sin(6.0 * bC1) * Math.Cosh(6.0 * l5) + bB5 * Math.Sin(8.0 * bC1) * Math.Cosh(8.0 * l5));
				// y, the easting, comes from the cosine-and-sinh series plus FalseEasting, so it
				// stays positive near the central meridian.
				y = k0 * bB1 * (l5 + bB2 * Math.Cos(2.0 * bC1) * Math.Sinh(2.0 * l5) + bB3 * Math.Cos(4.0 * bC1) * Math.Sinh(4.0 * l5) + bB4 * Math.Cos(6.0 * bC1) * Math.Sinh(6.0 * l5) + bB5 * Math.Cos(8.0 * bC1) * Math.Sinh(8.0 * l5)) + FalseEasting;

				// bD1 and bD2 are the projected offsets from the e0 and n0 origin in units of 10⁶,
				// which keeps the polynomial terms small.
				bD1 = (x - e0) / 1000000;
				bD2 = (y - n0) / 1000000;
				// A cubic polynomial in those offsets gives a height correction that is subtracted
				// from h.
				bD3 = -1.4950 + 13.9710 * bD1 - 35.5080 * bD2 + 17.7980 * Math.Pow(bD1, 2) + 1.1610 * bD1 * bD2 + 5.8070 * Math.Pow(bD2, 2) - 11.1950 * Math.Pow(bD1, 3) + 38.7000 * Math.Pow(bD1, 2) * bD2 - 7.6160 * bD1 * Math.Pow(bD2, 2) + 2.2460 * Math.Pow(bD2, 3);
				h = h - bD3;
				return true;
			} catch {
				// Any exception returns false, and x, y and h may already hold intermediate
				// values.
				return false;
			}
		}

		/// <summary>
		/// Splits Area recursively along its longer side so each part holds about half the stems. A
		/// part stops splitting when it has too few stems, is a single cell, or no acceptable split
		/// exists. The leaf rectangles are returned in order, first half before second.
		/// </summary>
		public List<IntRectangle> GetSIAreas(Dictionary<Point, IList<int>> StemArray, IntRectangle Area, int MinStemCount, // Minimum number of stems on a plot
			int NumOfStems) {
			int NumOfStemsFirstArea;
			int i;
			double dHalf;
			int HalfX;
			int HalfY;
			int LowerPos;
			int UpperPos;
			int PrevNumOfStemsFirstArea;
			int PrevHalf;
			int TargetNumOfStems;
			List<IntRectangle> Areas, NewAreas;
			IntRectangle A1 = new IntRectangle();
			IntRectangle A2 = new IntRectangle();

			// Areas and NewAreas are replaced below before any use, so these empty lists only give
			// them a value.
			Areas = new List<IntRectangle>(0);
			NewAreas = new List<IntRectangle>(0);

			// NumOfStems 0 means count them here, over every plot in StemArray, not only inside
			// Area; callers should pass Area's own count unless Area covers all plots.
			if(NumOfStems == 0) {
				foreach(KeyValuePair<Point, IList<int>> Plot in StemArray)
					NumOfStems += Plot.Value.Count;
			}

			// Pysäytä rekursio, jos puumäärä tai alueen koko on alitettu
			if(NumOfStems / 2 < MinStemCount || (Area.x0 == Area.x1 && Area.y0 == Area.y1))
			{
				// Integer division sets the stop point: with MinStemCount 5, 9 stems (9/2 = 4)
				// stop and 10 stems (5) continue; a single-cell Area also stops.
				Areas = new List<IntRectangle>();
				Areas.Add(Area);
				return Areas;
			}

			// Jaetaan alue kahtia pitemmälle sivulle piirrettävällä suoralla
			if(Area.x1 - Area.x0 > Area.y1 - Area.y0) {
				NumOfStemsFirstArea = 0;
				PrevNumOfStemsFirstArea = NumOfStemsFirstArea;
				LowerPos = Area.x0;
				UpperPos = Area.x1;
				// Math.Round rounds halves to even, so 5 stems give a target of 2 and 7 stems give
				// 4.
				TargetNumOfStems = (int) Math.Round((double) NumOfStems / 2);

				dHalf = (UpperPos - LowerPos) / 2.0;
				// The midpoint also rounds halves to even: LowerPos 0 and UpperPos 9 give 4.5 and
				// HalfX 4.
				HalfX = (int) (LowerPos + Math.Round(dHalf));
				// Counts stems in plots from x0 to HalfX inclusive inside Area's y range; plots
				// outside Area are ignored.
				foreach(KeyValuePair<Point, IList<int>> Plot in StemArray)
					if(Plot.Key.X >= Area.x0 & Plot.Key.X <= HalfX & Plot.Key.Y >= Area.y0 & Plot.Key.Y <= Area.y1)
						NumOfStemsFirstArea += Plot.Value.Count;
				PrevHalf = 1;
				// Jaetaan alue siten että saadaan lähelle puidenmäärä kahdella jaolla
				while(UpperPos - LowerPos >= 3) {
					// PrevHalf and PrevNumOfStemsFirstArea keep the candidate before this step, so
					// the two last candidates can be compared after the loop.
					PrevHalf = HalfX;
					PrevNumOfStemsFirstArea = NumOfStemsFirstArea;
					dHalf = (UpperPos - LowerPos) / 2.0;
					HalfX = (int) (LowerPos + Math.Round(dHalf));
					NumOfStemsFirstArea = 0;
					foreach(KeyValuePair<Point, IList<int>> Plot in StemArray)
						if(Plot.Key.X >= Area.x0 & Plot.Key.X <= HalfX & Plot.Key.Y >= Area.y0 & Plot.Key.Y <= Area.y1)
							NumOfStemsFirstArea += Plot.Value.Count;
					// The count never decreases as HalfX grows, so moving LowerPos up when below
					// target and UpperPos down otherwise brackets the split until fewer than 3
					// positions remain.
					if(NumOfStemsFirstArea < TargetNumOfStems)
						LowerPos = HalfX;
					else
						UpperPos = HalfX;
				}
				// Tarkistetaan etteivät alueet ole kummittakaan puolet
				if(Math.Abs(TargetNumOfStems - PrevNumOfStemsFirstArea) < Math.Abs(TargetNumOfStems - NumOfStemsFirstArea)) {
					// The previous candidate wins only when strictly closer to the target; ties
					// keep the last one.
					NumOfStemsFirstArea = PrevNumOfStemsFirstArea;
					HalfX = PrevHalf;
				}
				A1.x0 = Area.x0;
				A1.y0 = Area.y0;
				A1.x1 = HalfX;
				A1.y1 = Area.y1;

				// A2 starts one past HalfX because bounds are inclusive, so no plot column belongs
				// to both halves.
				A2.x0 = HalfX + 1;
				A2.y0 = Area.y0;
				A2.x1 = Area.x1;
				A2.y1 = Area.y1;
			} else { // Jaetaan alue kahtia pitkälle sivulle piirrettävällä suoralla
				NumOfStemsFirstArea = 0;
				PrevNumOfStemsFirstArea = NumOfStemsFirstArea;
				LowerPos = Area.y0;
				UpperPos = Area.y1;
				TargetNumOfStems = (int) Math.Round((double) NumOfStems / 2);

				dHalf = (UpperPos - LowerPos) / 2.0;
				HalfY = (int) (LowerPos + Math.Round(dHalf));
				foreach(KeyValuePair<Point, IList<int>> Plot in StemArray)
					if(Plot.Key.X >= Area.x0 & Plot.Key.X <= Area.x1 & Plot.Key.Y >= Area.y0 & Plot.Key.Y <= HalfY)
						NumOfStemsFirstArea += Plot.Value.Count;
				// Here the previous candidate starts as the first midpoint; the loop then proceeds
				// as in the x branch but over y.
				PrevHalf = HalfY;
				// Jaetaan alue siten että saadaan lähelle puidenmäärä kahdella jaolla
				while(UpperPos - LowerPos >= 3) {
					PrevNumOfStemsFirstArea = NumOfStemsFirstArea;
					PrevHalf = HalfY;
					dHalf = (UpperPos - LowerPos) / 2.0;
					HalfY = (int) (LowerPos + Math.Round(dHalf));
					NumOfStemsFirstArea = 0;
					foreach(KeyValuePair<Point, IList<int>> Plot in StemArray)
						if(Plot.Key.X >= Area.x0 & Plot.Key.X <= Area.x1 & Plot.Key.Y >= Area.y0 & Plot.Key.Y <= HalfY)
							NumOfStemsFirstArea += Plot.Value.Count;
					if(NumOfStemsFirstArea < TargetNumOfStems)
						LowerPos = HalfY;
					else
						UpperPos = HalfY;
				}
				// Tarkistetaan etteivät alueet ole kummittakaan puolet
				if(Math.Abs(TargetNumOfStems - PrevNumOfStemsFirstArea) < Math.Abs(TargetNumOfStems - NumOfStemsFirstArea)) {
					NumOfStemsFirstArea = PrevNumOfStemsFirstArea;
					HalfY = PrevHalf;
				}
				A1.x0 = Area.x0;
				A1.y0 = Area.y0;
				A1.x1 = Area.x1;
				A1.y1 = HalfY;

				A2.x0 = Area.x0;
				// The second half begins one past HalfY for the same inclusive-bounds reason.
				A2.y0 = HalfY + 1;
				A2.x1 = Area.x1;
				A2.y1 = Area.y1;
			}
			// A split that leaves a side empty or below MinStemCount is rejected, and Area is
			// returned whole. Otherwise both halves hold stems and are strictly smaller than Area,
			// which makes the recursion end.
			if(NumOfStemsFirstArea == 0 || NumOfStemsFirstArea == NumOfStems || NumOfStemsFirstArea < MinStemCount || (NumOfStems - NumOfStemsFirstArea) < MinStemCount) {
				Areas = new List<IntRectangle>();
				Areas.Add(Area);

			} else { // Jakoa pitää jatkaa

				// Each half receives its own count, so the recursive call skips recounting the
				// whole dictionary.
				Areas = GetSIAreas(StemArray, A1, MinStemCount, NumOfStemsFirstArea);
				NewAreas = GetSIAreas(StemArray, A2, MinStemCount, NumOfStems - NumOfStemsFirstArea);


				// The second half's leaf areas are appended after the first's, keeping a fixed
				// first-then-second order.
				if(NewAreas.Count > 0) {
					for(i = 0; i < NewAreas.Count; i++)
						Areas.Add(NewAreas[i]);
				}
			}
			return Areas;
		}
	}
}
