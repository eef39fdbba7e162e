namespace WelroVo.Resources {
    /// <summary>
    ///   Een sterk type van resource voor het zoeken van gelokaliseerde tekenreeksen enzovoort.
    /// </summary>
    // Deze klasse is automatisch gegenereerd door de klasse StronglyTypedResourceBuilder
    // door een hulpprogramma als ResGen of gegenereerd door Visual Studio.
    // Als u een lid wilt toevoegen of verwijderen, wijzigt u het .ResX-bestand en voert u ResGen
    // opnieuw uit met de optie /str, of hergenereert u het VS-project.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Errors {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Errors() {
        }
        
        /// <summary>
        ///   Retourneert de in de cache opgeslagen ResourceManager-exemplaar van deze klasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("WelroVo.Resources.Errors", typeof(Errors).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overschrijft de eigenschap CurrentUICulture van de huidige thread voor alle
        ///   resourcezoekbewerkingen met behulp van deze sterk getypeerde resourceklasse.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string ID_ERR_000 {
            get {
                return ResourceManager.GetString("ID_ERR_000", resourceCulture);
            }
        }
        
        internal static string ID_ERR_001 {
            get {
                return ResourceManager.GetString("ID_ERR_001", resourceCulture);
            }
        }
        
        internal static string ID_ERR_002 {
            get {
                return ResourceManager.GetString("ID_ERR_002", resourceCulture);
            }
        }
        
        internal static string ID_ERR_005 {
            get {
                return ResourceManager.GetString("ID_ERR_005", resourceCulture);
            }
        }
        
        internal static string ID_ERR_008 {
            get {
                return ResourceManager.GetString("ID_ERR_008", resourceCulture);
            }
        }
        
        internal static string ID_ERR_009 {
            get {
                return ResourceManager.GetString("ID_ERR_009", resourceCulture);
            }
        }
        
        internal static string ID_ERR_012 {
            get {
                return ResourceManager.GetString("ID_ERR_012", resourceCulture);
            }
        }
        
        internal static string ID_ERR_015 {
            get {
                return ResourceManager.GetString("ID_ERR_015", resourceCulture);
            }
        }
        
        internal static string ID_ERR_016 {
            get {
                return ResourceManager.GetString("ID_ERR_016", resourceCulture);
            }
        }
        
        internal static string ID_ERR_018 {
            get {
                return ResourceManager.GetString("ID_ERR_018", resourceCulture);
            }
        }
        
        internal static string ID_ERR_025 {
            get {
                return ResourceManager.GetString("ID_ERR_025", resourceCulture);
            }
        }
        
        internal static string ID_ERR_026 {
            get {
                return ResourceManager.GetString("ID_ERR_026", resourceCulture);
            }
        }
        
        internal static string ID_ERR_033 {
            get {
                return ResourceManager.GetString("ID_ERR_033", resourceCulture);
            }
        }
        
        internal static string ID_ERR_034 {
            get {
                return ResourceManager.GetString("ID_ERR_034", resourceCulture);
            }
        }
        
        internal static string ID_ERR_041 {
            get {
                return ResourceManager.GetString("ID_ERR_041", resourceCulture);
            }
        }
        
        internal static string ID_ERR_049 {
            get {
                return ResourceManager.GetString("ID_ERR_049", resourceCulture);
            }
        }
        
        internal static string ID_ERR_050 {
            get {
                return ResourceManager.GetString("ID_ERR_050", resourceCulture);
            }
        }
        
        internal static string ID_ERR_052 {
            get {
                return ResourceManager.GetString("ID_ERR_052", resourceCulture);
            }
        }
        
        internal static string ID_ERR_053 {
            get {
                return ResourceManager.GetString("ID_ERR_053", resourceCulture);
            }
        }
        
        internal static string ID_ERR_055 {
            get {
                return ResourceManager.GetString("ID_ERR_055", resourceCulture);
            }
        }
        
        internal static string ID_ERR_058 {
            get {
                return ResourceManager.GetString("ID_ERR_058", resourceCulture);
            }
        }
        
        internal static string ID_ERR_061 {
            get {
                return ResourceManager.GetString("ID_ERR_061", resourceCulture);
            }
        }
        
        internal static string ID_ERR_062 {
            get {
                return ResourceManager.GetString("ID_ERR_062", resourceCulture);
            }
        }
        
        internal static string ID_ERR_070 {
            get {
                return ResourceManager.GetString("ID_ERR_070", resourceCulture);
            }
        }
        
        internal static string ID_ERR_078 {
            get {
                return ResourceManager.GetString("ID_ERR_078", resourceCulture);
            }
        }
        
        internal static string ID_ERR_080 {
            get {
                return ResourceManager.GetString("ID_ERR_080", resourceCulture);
            }
        }
        
        internal static string ID_ERR_082 {
            get {
                return ResourceManager.GetString("ID_ERR_082", resourceCulture);
            }
        }
        
        internal static string ID_ERR_085 {
            get {
                return ResourceManager.GetString("ID_ERR_085", resourceCulture);
            }
        }
        
        internal static string ID_ERR_088 {
            get {
                return ResourceManager.GetString("ID_ERR_088", resourceCulture);
            }
        }
        
        internal static string ID_ERR_089 {
            get {
                return ResourceManager.GetString("ID_ERR_089", resourceCulture);
            }
        }
        
        internal static string ID_ERR_093 {
            get {
                return ResourceManager.GetString("ID_ERR_093", resourceCulture);
            }
        }
        
        internal static string ID_ERR_094 {
            get {
                return ResourceManager.GetString("ID_ERR_094", resourceCulture);
            }
        }
        
        internal static string ID_ERR_106 {
            get {
                return ResourceManager.GetString("ID_ERR_106", resourceCulture);
            }
        }
        
        internal static string ID_ERR_107 {
            get {
                return ResourceManager.GetString("ID_ERR_107", resourceCulture);
            }
        }
        
        internal static string ID_ERR_108 {
            get {
                return ResourceManager.GetString("ID_ERR_108", resourceCulture);
            }
        }
        
        internal static string ID_ERR_109 {
            get {
                return ResourceManager.GetString("ID_ERR_109", resourceCulture);
            }
        }
        
        internal static string ID_ERR_110 {
            get {
                return ResourceManager.GetString("ID_ERR_110", resourceCulture);
            }
        }
        
        internal static string ID_ERR_401 {
            get {
                return ResourceManager.GetString("ID_ERR_401", resourceCulture);
            }
        }
        
        internal static string ID_ERR_402 {
            get {
                return ResourceManager.GetString("ID_ERR_402", resourceCulture);
            }
        }
        
        internal static string ID_ERR_404 {
            get {
                return ResourceManager.GetString("ID_ERR_404", resourceCulture);
            }
        }
        
        internal static string ID_ERR_409 {
            get {
                return ResourceManager.GetString("ID_ERR_409", resourceCulture);
            }
        }
        
        internal static string ID_ERR_412 {
            get {
                return ResourceManager.GetString("ID_ERR_412", resourceCulture);
            }
        }
        
        internal static string ID_ERR_414 {
            get {
                return ResourceManager.GetString("ID_ERR_414", resourceCulture);
            }
        }
        
        internal static string ID_ERR_417 {
            get {
                return ResourceManager.GetString("ID_ERR_417", resourceCulture);
            }
        }
        
        internal static string ID_ERR_419 {
            get {
                return ResourceManager.GetString("ID_ERR_419", resourceCulture);
            }
        }
        
        internal static string ID_ERR_420 {
            get {
                return ResourceManager.GetString("ID_ERR_420", resourceCulture);
            }
        }
        
        internal static string ID_ERR_421 {
            get {
                return ResourceManager.GetString("ID_ERR_421", resourceCulture);
            }
        }
        
        internal static string ID_ERR_422 {
            get {
                return ResourceManager.GetString("ID_ERR_422", resourceCulture);
            }
        }
        
        internal static string ID_ERR_428 {
            get {
                return ResourceManager.GetString("ID_ERR_428", resourceCulture);
            }
        }
        
        internal static string ID_ERR_430 {
            get {
                return ResourceManager.GetString("ID_ERR_430", resourceCulture);
            }
        }
        
        internal static string ID_ERR_435 {
            get {
                return ResourceManager.GetString("ID_ERR_435", resourceCulture);
            }
        }
        
        internal static string ID_ERR_438 {
            get {
                return ResourceManager.GetString("ID_ERR_438", resourceCulture);
            }
        }
        
        internal static string ID_ERR_443 {
            get {
                return ResourceManager.GetString("ID_ERR_443", resourceCulture);
            }
        }
        
        internal static string ID_ERR_444 {
            get {
                return ResourceManager.GetString("ID_ERR_444", resourceCulture);
            }
        }
        
        internal static string ID_ERR_445 {
            get {
                return ResourceManager.GetString("ID_ERR_445", resourceCulture);
            }
        }
        
        internal static string ID_ERR_448 {
            get {
                return ResourceManager.GetString("ID_ERR_448", resourceCulture);
            }
        }
        
        internal static string ID_ERR_449 {
            get {
                return ResourceManager.GetString("ID_ERR_449", resourceCulture);
            }
        }
        
        internal static string ID_ERR_450 {
            get {
                return ResourceManager.GetString("ID_ERR_450", resourceCulture);
            }
        }
        
        internal static string ID_ERR_451 {
            get {
                return ResourceManager.GetString("ID_ERR_451", resourceCulture);
            }
        }
        
        internal static string ID_ERR_452 {
            get {
                return ResourceManager.GetString("ID_ERR_452", resourceCulture);
            }
        }
        
        internal static string ID_ERR_453 {
            get {
                return ResourceManager.GetString("ID_ERR_453", resourceCulture);
            }
        }
        
        internal static string ID_ERR_454 {
            get {
                return ResourceManager.GetString("ID_ERR_454", resourceCulture);
            }
        }
        
        internal static string ID_ERR_455 {
            get {
                return ResourceManager.GetString("ID_ERR_455", resourceCulture);
            }
        }
        
        internal static string ID_ERR_456 {
            get {
                return ResourceManager.GetString("ID_ERR_456", resourceCulture);
            }
        }
        
        internal static string ID_ERR_457 {
            get {
                return ResourceManager.GetString("ID_ERR_457", resourceCulture);
            }
        }
        
        internal static string ID_ERR_458 {
            get {
                return ResourceManager.GetString("ID_ERR_458", resourceCulture);
            }
        }
        
        internal static string ID_ERR_459 {
            get {
                return ResourceManager.GetString("ID_ERR_459", resourceCulture);
            }
        }
        
        internal static string ID_ERR_460 {
            get {
                return ResourceManager.GetString("ID_ERR_460", resourceCulture);
            }
        }
        
        internal static string ID_ERR_461 {
            get {
                return ResourceManager.GetString("ID_ERR_461", resourceCulture);
            }
        }
        
        internal static string ID_ERR_462 {
            get {
                return ResourceManager.GetString("ID_ERR_462", resourceCulture);
            }
        }
        
        internal static string ID_ERR_463 {
            get {
                return ResourceManager.GetString("ID_ERR_463", resourceCulture);
            }
        }
        
        internal static string ID_ERR_464 {
            get {
                return ResourceManager.GetString("ID_ERR_464", resourceCulture);
            }
        }
        
        internal static string ID_ERR_465 {
            get {
                return ResourceManager.GetString("ID_ERR_465", resourceCulture);
            }
        }
        
        internal static string ID_ERR_466 {
            get {
                return ResourceManager.GetString("ID_ERR_466", resourceCulture);
            }
        }
        
        internal static string ID_ERR_467 {
            get {
                return ResourceManager.GetString("ID_ERR_467", resourceCulture);
            }
        }
        
        internal static string ID_ERR_468 {
            get {
                return ResourceManager.GetString("ID_ERR_468", resourceCulture);
            }
        }
        
        internal static string ID_ERR_469 {
            get {
                return ResourceManager.GetString("ID_ERR_469", resourceCulture);
            }
        }
        
        internal static string ID_ERR_470 {
            get {
                return ResourceManager.GetString("ID_ERR_470", resourceCulture);
            }
        }
        
        internal static string ID_ERR_471 {
            get {
                return ResourceManager.GetString("ID_ERR_471", resourceCulture);
            }
        }
        
        internal static string ID_ERR_472 {
            get {
                return ResourceManager.GetString("ID_ERR_472", resourceCulture);
            }
        }
        
        internal static string ID_ERR_474 {
            get {
                return ResourceManager.GetString("ID_ERR_474", resourceCulture);
            }
        }
        
        internal static string ID_ERR_475 {
            get {
                return ResourceManager.GetString("ID_ERR_475", resourceCulture);
            }
        }
        
        internal static string ID_ERR_476 {
            get {
                return ResourceManager.GetString("ID_ERR_476", resourceCulture);
            }
        }
        
        internal static string ID_ERR_477 {
            get {
                return ResourceManager.GetString("ID_ERR_477", resourceCulture);
            }
        }
        
        internal static string ID_ERR_478 {
            get {
                return ResourceManager.GetString("ID_ERR_478", resourceCulture);
            }
        }
        
        internal static string ID_ERR_479 {
            get {
                return ResourceManager.GetString("ID_ERR_479", resourceCulture);
            }
        }
        
        internal static string ID_ERR_481 {
            get {
                return ResourceManager.GetString("ID_ERR_481", resourceCulture);
            }
        }
        
        internal static string ID_ERR_482 {
            get {
                return ResourceManager.GetString("ID_ERR_482", resourceCulture);
            }
        }
        
        internal static string ID_ERR_485 {
            get {
                return ResourceManager.GetString("ID_ERR_485", resourceCulture);
            }
        }
        
        internal static string ID_ERR_486 {
            get {
                return ResourceManager.GetString("ID_ERR_486", resourceCulture);
            }
        }
        
        internal static string ID_ERR_487 {
            get {
                return ResourceManager.GetString("ID_ERR_487", resourceCulture);
            }
        }
        
        internal static string ID_ERR_488 {
            get {
                return ResourceManager.GetString("ID_ERR_488", resourceCulture);
            }
        }
        
        internal static string ID_ERR_496 {
            get {
                return ResourceManager.GetString("ID_ERR_496", resourceCulture);
            }
        }
        
        internal static string ID_ERR_498 {
            get {
                return ResourceManager.GetString("ID_ERR_498", resourceCulture);
            }
        }
        
        internal static string ID_ERR_501 {
            get {
                return ResourceManager.GetString("ID_ERR_501", resourceCulture);
            }
        }
        
        internal static string ID_ERR_502 {
            get {
                return ResourceManager.GetString("ID_ERR_502", resourceCulture);
            }
        }
        
        internal static string ID_ERR_503 {
            get {
                return ResourceManager.GetString("ID_ERR_503", resourceCulture);
            }
        }
        
        internal static string ID_ERR_504 {
            get {
                return ResourceManager.GetString("ID_ERR_504", resourceCulture);
            }
        }
        
        internal static string ID_ERR_505 {
            get {
                return ResourceManager.GetString("ID_ERR_505", resourceCulture);
            }
        }
        
        internal static string ID_ERR_506 {
            get {
                return ResourceManager.GetString("ID_ERR_506", resourceCulture);
            }
        }
        
        internal static string ID_ERR_507 {
            get {
                return ResourceManager.GetString("ID_ERR_507", resourceCulture);
            }
        }
        
        internal static string ID_ERR_508 {
            get {
                return ResourceManager.GetString("ID_ERR_508", resourceCulture);
            }
        }
        
        internal static string ID_ERR_509 {
            get {
                return ResourceManager.GetString("ID_ERR_509", resourceCulture);
            }
        }
        
        internal static string ID_ERR_510 {
            get {
                return ResourceManager.GetString("ID_ERR_510", resourceCulture);
            }
        }
        
        internal static string ID_ERR_511 {
            get {
                return ResourceManager.GetString("ID_ERR_511", resourceCulture);
            }
        }
        
        internal static string ID_ERR_512 {
            get {
                return ResourceManager.GetString("ID_ERR_512", resourceCulture);
            }
        }
        
        internal static string ID_ERR_513 {
            get {
                return ResourceManager.GetString("ID_ERR_513", resourceCulture);
            }
        }
        
        internal static string ID_ERR_514 {
            get {
                return ResourceManager.GetString("ID_ERR_514", resourceCulture);
            }
        }
        
        internal static string ID_ERR_515 {
            get {
                return ResourceManager.GetString("ID_ERR_515", resourceCulture);
            }
        }
        
        internal static string ID_ERR_516 {
            get {
                return ResourceManager.GetString("ID_ERR_516", resourceCulture);
            }
        }
        
        internal static string ID_ERR_517 {
            get {
                return ResourceManager.GetString("ID_ERR_517", resourceCulture);
            }
        }
        
        internal static string ID_ERR_518 {
            get {
                return ResourceManager.GetString("ID_ERR_518", resourceCulture);
            }
        }
        
        internal static string ID_ERR_519 {
            get {
                return ResourceManager.GetString("ID_ERR_519", resourceCulture);
            }
        }
        
        internal static string ID_ERR_520 {
            get {
                return ResourceManager.GetString("ID_ERR_520", resourceCulture);
            }
        }
        
        internal static string ID_ERR_521 {
            get {
                return ResourceManager.GetString("ID_ERR_521", resourceCulture);
            }
        }
        
        internal static string ID_ERR_522 {
            get {
                return ResourceManager.GetString("ID_ERR_522", resourceCulture);
            }
        }
        
        internal static string ID_ERR_523 {
            get {
                return ResourceManager.GetString("ID_ERR_523", resourceCulture);
            }
        }
        
        internal static string ID_ERR_524 {
            get {
                return ResourceManager.GetString("ID_ERR_524", resourceCulture);
            }
        }
        
        internal static string ID_ERR_525 {
            get {
                return ResourceManager.GetString("ID_ERR_525", resourceCulture);
            }
        }
        
        internal static string ID_ERR_526 {
            get {
                return ResourceManager.GetString("ID_ERR_526", resourceCulture);
            }
        }
        
        internal static string ID_ERR_529 {
            get {
                return ResourceManager.GetString("ID_ERR_529", resourceCulture);
            }
        }
        
        internal static string ID_ERR_530 {
            get {
                return ResourceManager.GetString("ID_ERR_530", resourceCulture);
            }
        }
        
        internal static string ID_ERR_531 {
            get {
                return ResourceManager.GetString("ID_ERR_531", resourceCulture);
            }
        }
        
        internal static string ID_ERR_532 {
            get {
                return ResourceManager.GetString("ID_ERR_532", resourceCulture);
            }
        }
        
        internal static string ID_ERR_533 {
            get {
                return ResourceManager.GetString("ID_ERR_533", resourceCulture);
            }
        }
        
        internal static string ID_ERR_534 {
            get {
                return ResourceManager.GetString("ID_ERR_534", resourceCulture);
            }
        }
        
        internal static string ID_ERR_535 {
            get {
                return ResourceManager.GetString("ID_ERR_535", resourceCulture);
            }
        }
        
        internal static string ID_ERR_536 {
            get {
                return ResourceManager.GetString("ID_ERR_536", resourceCulture);
            }
        }
        
        internal static string ID_ERR_537 {
            get {
                return ResourceManager.GetString("ID_ERR_537", resourceCulture);
            }
        }
        
        internal static string ID_ERR_538 {
            get {
                return ResourceManager.GetString("ID_ERR_538", resourceCulture);
            }
        }
        
        internal static string ID_ERR_539 {
            get {
                return ResourceManager.GetString("ID_ERR_539", resourceCulture);
            }
        }
        
        internal static string ID_ERR_540 {
            get {
                return ResourceManager.GetString("ID_ERR_540", resourceCulture);
            }
        }
        
        internal static string ID_ERR_541 {
            get {
                return ResourceManager.GetString("ID_ERR_541", resourceCulture);
            }
        }
        
        internal static string ID_ERR_542 {
            get {
                return ResourceManager.GetString("ID_ERR_542", resourceCulture);
            }
        }
        
        internal static string ID_ERR_543 {
            get {
                return ResourceManager.GetString("ID_ERR_543", resourceCulture);
            }
        }
        
        internal static string ID_ERR_544 {
            get {
                return ResourceManager.GetString("ID_ERR_544", resourceCulture);
            }
        }
        
        internal static string ID_ERR_545 {
            get {
                return ResourceManager.GetString("ID_ERR_545", resourceCulture);
            }
        }
        
        internal static string ID_ERR_546 {
            get {
                return ResourceManager.GetString("ID_ERR_546", resourceCulture);
            }
        }
        
        internal static string ID_ERR_547 {
            get {
                return ResourceManager.GetString("ID_ERR_547", resourceCulture);
            }
        }
        
        internal static string ID_ERR_548 {
            get {
                return ResourceManager.GetString("ID_ERR_548", resourceCulture);
            }
        }
        
        internal static string ID_ERR_549 {
            get {
                return ResourceManager.GetString("ID_ERR_549", resourceCulture);
            }
        }
        
        internal static string ID_ERR_550 {
            get {
                return ResourceManager.GetString("ID_ERR_550", resourceCulture);
            }
        }
        
        internal static string ID_ERR_551 {
            get {
                return ResourceManager.GetString("ID_ERR_551", resourceCulture);
            }
        }
        
        internal static string ID_ERR_552 {
            get {
                return ResourceManager.GetString("ID_ERR_552", resourceCulture);
            }
        }
        
        internal static string ID_ERR_553 {
            get {
                return ResourceManager.GetString("ID_ERR_553", resourceCulture);
            }
        }
        
        internal static string ID_ERR_554 {
            get {
                return ResourceManager.GetString("ID_ERR_554", resourceCulture);
            }
        }
        
        internal static string ID_ERR_555 {
            get {
                return ResourceManager.GetString("ID_ERR_555", resourceCulture);
            }
        }
        
        internal static string ID_ERR_556 {
            get {
                return ResourceManager.GetString("ID_ERR_556", resourceCulture);
            }
        }
        
        internal static string ID_ERR_557 {
            get {
                return ResourceManager.GetString("ID_ERR_557", resourceCulture);
            }
        }
        
        internal static string ID_ERR_558 {
            get {
                return ResourceManager.GetString("ID_ERR_558", resourceCulture);
            }
        }
        
        internal static string ID_ERR_559 {
            get {
                return ResourceManager.GetString("ID_ERR_559", resourceCulture);
            }
        }
        
        internal static string ID_ERR_560 {
            get {
                return ResourceManager.GetString("ID_ERR_560", resourceCulture);
            }
        }
        
        internal static string ID_ERR_561 {
            get {
                return ResourceManager.GetString("ID_ERR_561", resourceCulture);
            }
        }
        
        internal static string ID_ERR_562 {
            get {
                return ResourceManager.GetString("ID_ERR_562", resourceCulture);
            }
        }
        
        internal static string ID_ERR_563 {
            get {
                return ResourceManager.GetString("ID_ERR_563", resourceCulture);
            }
        }
        
        internal static string ID_ERR_564 {
            get {
                return ResourceManager.GetString("ID_ERR_564", resourceCulture);
            }
        }
        
        internal static string ID_ERR_565 {
            get {
                return ResourceManager.GetString("ID_ERR_565", resourceCulture);
            }
        }
        
        internal static string ID_ERR_566 {
            get {
                return ResourceManager.GetString("ID_ERR_566", resourceCulture);
            }
        }
        
        internal static string ID_ERR_567 {
            get {
                return ResourceManager.GetString("ID_ERR_567", resourceCulture);
            }
        }
        
        internal static string ID_ERR_568 {
            get {
                return ResourceManager.GetString("ID_ERR_568", resourceCulture);
            }
        }
        
        internal static string ID_ERR_569 {
            get {
                return ResourceManager.GetString("ID_ERR_569", resourceCulture);
            }
        }
        
        internal static string ID_ERR_570 {
            get {
                return ResourceManager.GetString("ID_ERR_570", resourceCulture);
            }
        }
        
        internal static string ID_ERR_571 {
            get {
                return ResourceManager.GetString("ID_ERR_571", resourceCulture);
            }
        }
        
        internal static string ID_ERR_599 {
            get {
                return ResourceManager.GetString("ID_ERR_599", resourceCulture);
            }
        }
        
        internal static string ID_ERR_600 {
            get {
                return ResourceManager.GetString("ID_ERR_600", resourceCulture);
            }
        }
        
        internal static string ID_ERR_700 {
            get {
                return ResourceManager.GetString("ID_ERR_700", resourceCulture);
            }
        }
        
        internal static string ID_ERR_701 {
            get {
                return ResourceManager.GetString("ID_ERR_701", resourceCulture);
            }
        }
        
        internal static string ID_ERR_703 {
            get {
                return ResourceManager.GetString("ID_ERR_703", resourceCulture);
            }
        }
        
        internal static string ID_ERR_704 {
            get {
                return ResourceManager.GetString("ID_ERR_704", resourceCulture);
            }
        }
        
        internal static string ID_ERR_705 {
            get {
                return ResourceManager.GetString("ID_ERR_705", resourceCulture);
            }
        }
        
        internal static string ID_ERR_706 {
            get {
                return ResourceManager.GetString("ID_ERR_706", resourceCulture);
            }
        }
        
        internal static string ID_ERR_707 {
            get {
                return ResourceManager.GetString("ID_ERR_707", resourceCulture);
            }
        }
        
        internal static string ID_ERR_708 {
            get {
                return ResourceManager.GetString("ID_ERR_708", resourceCulture);
            }
        }
        
        internal static string ID_ERR_709 {
            get {
                return ResourceManager.GetString("ID_ERR_709", resourceCulture);
            }
        }
        
        internal static string ID_ERR_710 {
            get {
                return ResourceManager.GetString("ID_ERR_710", resourceCulture);
            }
        }
        
        internal static string ID_ERR_711 {
            get {
                return ResourceManager.GetString("ID_ERR_711", resourceCulture);
            }
        }
        
        internal static string ID_ERR_712 {
            get {
                return ResourceManager.GetString("ID_ERR_712", resourceCulture);
            }
        }
        
        internal static string ID_ERR_713 {
            get {
                return ResourceManager.GetString("ID_ERR_713", resourceCulture);
            }
        }
        
        internal static string ID_ERR_714 {
            get {
                return ResourceManager.GetString("ID_ERR_714", resourceCulture);
            }
        }
        
        internal static string ID_ERR_715 {
            get {
                return ResourceManager.GetString("ID_ERR_715", resourceCulture);
            }
        }
        
        internal static string ID_ERR_716 {
            get {
                return ResourceManager.GetString("ID_ERR_716", resourceCulture);
            }
        }
        
        internal static string ID_ERR_717 {
            get {
                return ResourceManager.GetString("ID_ERR_717", resourceCulture);
            }
        }
        
        internal static string ID_ERR_718 {
            get {
                return ResourceManager.GetString("ID_ERR_718", resourceCulture);
            }
        }
        
        internal static string ID_ERR_719 {
            get {
                return ResourceManager.GetString("ID_ERR_719", resourceCulture);
            }
        }
        
        internal static string ID_ERR_720 {
            get {
                return ResourceManager.GetString("ID_ERR_720", resourceCulture);
            }
        }
        
        internal static string ID_ERR_721 {
            get {
                return ResourceManager.GetString("ID_ERR_721", resourceCulture);
            }
        }
        
        internal static string ID_ERR_722 {
            get {
                return ResourceManager.GetString("ID_ERR_722", resourceCulture);
            }
        }
        
        internal static string ID_ERR_723 {
            get {
                return ResourceManager.GetString("ID_ERR_723", resourceCulture);
            }
        }
        
        internal static string ID_ERR_724 {
            get {
                return ResourceManager.GetString("ID_ERR_724", resourceCulture);
            }
        }
        
        internal static string ID_ERR_725 {
            get {
                return ResourceManager.GetString("ID_ERR_725", resourceCulture);
            }
        }
        
        internal static string ID_ERR_726 {
            get {
                return ResourceManager.GetString("ID_ERR_726", resourceCulture);
            }
        }
        
        internal static string ID_ERR_727 {
            get {
                return ResourceManager.GetString("ID_ERR_727", resourceCulture);
            }
        }
        
        internal static string ID_ERR_728 {
            get {
                return ResourceManager.GetString("ID_ERR_728", resourceCulture);
            }
        }
        
        internal static string ID_ERR_729 {
            get {
                return ResourceManager.GetString("ID_ERR_729", resourceCulture);
            }
        }
        
        internal static string ID_ERR_730 {
            get {
                return ResourceManager.GetString("ID_ERR_730", resourceCulture);
            }
        }
        
        internal static string ID_ERR_731 {
            get {
                return ResourceManager.GetString("ID_ERR_731", resourceCulture);
            }
        }
        
        internal static string ID_ERR_732 {
            get {
                return ResourceManager.GetString("ID_ERR_732", resourceCulture);
            }
        }
        
        internal static string ID_ERR_733 {
            get {
                return ResourceManager.GetString("ID_ERR_733", resourceCulture);
            }
        }
        
        internal static string ID_ERR_998 {
            get {
                return ResourceManager.GetString("ID_ERR_998", resourceCulture);
            }
        }
        
        internal static string ID_ERR_999 {
            get {
                return ResourceManager.GetString("ID_ERR_999", resourceCulture);
            }
        }
    }
}
