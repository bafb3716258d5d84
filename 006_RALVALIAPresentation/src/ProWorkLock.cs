namespace RALVALIA.Presentation;
